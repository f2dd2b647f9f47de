/*
 * Keeps each job's source and destination credentials in one XML file, encrypting them field by
 * field with DPAPI. Only TenantId, ClientId and ClientSecret are carried in either direction.
 * Errors are written to the console and not thrown, and a failed read returns null.
 */
using CommonAPI;
using System;
using System.IO;
using System.Xml.Serialization;

namespace LocalOprations
{
    public class XmlJobCredentialStorageService
    {
        /// <summary>
        /// Saves both source and destination credentials to XML file in job's config directory.
        /// Credentials are encrypted before they are written.
        /// </summary>
        public void SaveCredentials(string jobId, Credential source, Credential destination)
        {
            try
            {
                // The StreamWriter below overwrites any earlier file for this job.
                string filePath = PathHelper.GetCredFilePath(jobId);

                // If encrypting one side fails, that side is stored as null and the other is still
                // written.
                var wrapper = new JobCredentialWrapper
                {
                    Source = EncryptCredential(source),
                    Destination = EncryptCredential(destination)
                };

                var serializer = new XmlSerializer(typeof(JobCredentialWrapper));

                using (StreamWriter writer = new StreamWriter(filePath))
                {
                    serializer.Serialize(writer, wrapper);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error saving credentials for job {jobId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Retrieves the source credentials from XML file.
        /// Returned credentials are already decrypted.
        /// </summary>
        public Credential GetCredentials(string jobId)
        {
            try
            {
                string filePath = PathHelper.GetCredFilePath(jobId);

                if (!File.Exists(filePath))
                    return null;

                var serializer = new XmlSerializer(typeof(JobCredentialWrapper));

                using (StreamReader reader = new StreamReader(filePath))
                {
                    var wrapper = (JobCredentialWrapper)serializer.Deserialize(reader);
                    // Only Source is returned; Destination is read but not used.
                    return DecryptCredential(wrapper.Source);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error retrieving credentials for job {jobId}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Builds a new object and leaves the argument in plaintext; returns null on any failure,
        /// including a null credential.
        /// </summary>
        private Credential EncryptCredential(Credential credential)
        {
            try
            {
                return new Credential
                {
                    TenantId = DpapiEncryption.Encrypt(credential.TenantId),
                    ClientId = DpapiEncryption.Encrypt(credential.ClientId),
                    ClientSecret = DpapiEncryption.Encrypt(credential.ClientSecret)
                };
            }
            catch (Exception ex)
            {
                return null;
            }
            
        }

        /// <summary>
        /// Returns null on any failure, for example when Source was stored as null or was encrypted
        /// by another Windows user.
        /// </summary>
        private Credential DecryptCredential(Credential credential)
        {
            try
            {
                return new Credential
                {
                    TenantId = DpapiEncryption.Decrypt(credential.TenantId),
                    ClientId = DpapiEncryption.Decrypt(credential.ClientId),
                    ClientSecret = DpapiEncryption.Decrypt(credential.ClientSecret)
                };
            }
            catch (Exception ex)
            {
                return null;
            }

        }
    }
}
