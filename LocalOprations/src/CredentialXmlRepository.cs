/*
 * Keeps a list of Credential entries in two XML files per domain role, an active file and a
 * history file, with each string field DPAPI-encrypted on disk and plaintext in memory. Readers
 * deserialize the whole file and decrypt entry by entry. Each writer rebuilds the full list in
 * memory, re-encrypts it and overwrites the file. Write appends unless an identical TenantId,
 * ClientId and ClientSecret triple exists, WriteActive replaces the active file with one entry,
 * WriteHistory replaces or adds by TenantId, and the Remove methods delete by TenantId.
 */
using CommonAPI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace LocalOprations
{
    /// <summary>
    /// The domain role is set only in the constructor and selects both file paths through
    /// PathHelper.
    /// </summary>
    public class CredentialXmlRepository
    {
        CommonAPI.EnumDomainRole m_DomainRole;
        public CredentialXmlRepository(CommonAPI.EnumDomainRole enumDomainRole)
        {
            m_DomainRole = enumDomainRole;
        }

        /// <summary>
        /// Returns a new Credential instead of altering the argument, so the caller keeps its
        /// plaintext copy. Id is copied as is, and Encrypt returns null or blank strings unchanged,
        /// so empty fields stay empty on disk. A DPAPI failure throws, and the callers catch it per
        /// entry.
        /// </summary>
        private Credential EncryptCredential(Credential credential)
        {
            return new Credential
            {
                TenantId = DpapiEncryption.Encrypt(credential.TenantId),
                ClientId = DpapiEncryption.Encrypt(credential.ClientId),
                ClientSecret = DpapiEncryption.Encrypt(credential.ClientSecret),
                Domain = DpapiEncryption.Encrypt(credential.Domain),
                Id = credential.Id
            };
        }

        /// <summary>
        /// Mirror of EncryptCredential. Throws on a field that is not Base64 or was protected by
        /// another Windows user, because the scope is CurrentUser; ReadAll and ReadAllHistory catch
        /// that per entry and drop the entry.
        /// </summary>
        private Credential DecryptCredential(Credential credential)
        {
            return new Credential
            {
                TenantId = DpapiEncryption.Decrypt(credential.TenantId),
                ClientId = DpapiEncryption.Decrypt(credential.ClientId),
                ClientSecret = DpapiEncryption.Decrypt(credential.ClientSecret),
                Domain = DpapiEncryption.Decrypt(credential.Domain),
                Id = credential.Id
            };
        }

        /// <summary>
        /// Returns an empty list when the file is missing and throws when it cannot be read, so
        /// Write and Remove do not save over it. An entry that fails to decrypt is dropped, so the
        /// result can be shorter than the file.
        /// </summary>
        public List<Credential> ReadAll()
        {
            List<Credential> credentials = new List<Credential>();
            List<Credential> decryptedCredentials = new List<Credential>();
            try
            {
                string storagePath = CommonAPI.PathHelper.GetO365CredFactoryPath(m_DomainRole);

                // A missing file means nothing has been stored yet for this role, not an error.
                if (!File.Exists(storagePath))
                    return new List<Credential>();
                XmlSerializer serializer = new XmlSerializer(typeof(List<Credential>));

                // A file that is empty or is not a serialized List<Credential> makes Deserialize
                // throw, which reaches the rethrow below.
                using (FileStream stream = new FileStream(storagePath, FileMode.Open))
                {
                    credentials = (List<Credential>)serializer.Deserialize(stream);
                }

                for (int i = 0; i < credentials.Count; i++)
                {
                    try
                    {
                        decryptedCredentials.Add(DecryptCredential(credentials[i]));
                    }
                    catch (Exception e) { }
                }
            }
            catch (Exception ex)
            {
                throw;
            }

            return decryptedCredentials;
        }

        /// <summary>
        /// Same steps as ReadAll, over the history file: empty list when the file is absent, an
        /// exception when it cannot be read, and entries that fail to decrypt dropped.
        /// </summary>
        public List<Credential> ReadAllHistory()
        {
            List<Credential> credentials = new List<Credential>();
            List<Credential> decryptedCredentials = new List<Credential>();
            try
            {
                string storagePath = CommonAPI.PathHelper.GetO365CredFactoryPathHistory(m_DomainRole);

                if (!File.Exists(storagePath))
                    return new List<Credential>();
                XmlSerializer serializer = new XmlSerializer(typeof(List<Credential>));

                using (FileStream stream = new FileStream(storagePath, FileMode.Open))
                {
                    credentials = (List<Credential>)serializer.Deserialize(stream);
                }

                for (int i = 0; i < credentials.Count; i++)
                {
                    try
                    {
                        decryptedCredentials.Add(DecryptCredential(credentials[i]));
                    }
                    catch (Exception e) { }
                }
            }
            catch (Exception ex)
            {
                throw;
            }

            return decryptedCredentials;
        }

        /// <summary>
        /// Appends one credential to the active file. Every exception is swallowed, so the caller
        /// gets no signal when nothing was written.
        /// </summary>
        public void Write(Credential credential)
        {

            try
            {

                string storagePath = CommonAPI.PathHelper.GetO365CredFactoryPath(m_DomainRole);
                List<Credential> existing = ReadAll();
                List<Credential> encryptedExisting = new List<Credential>();

                // Compares plaintext, because ReadAll has already decrypted the stored entries.
                // Matching is exact and case-sensitive on all three fields, and Domain and Id are
                // ignored; for example, the same tenant and client with a new secret does not
                // match and is appended as a second entry.
                if (existing.Find(x => x.TenantId == credential.TenantId && x.ClientId == credential.ClientId && x.ClientSecret == credential.ClientSecret) != null)
                    return;


                // ReadAll returned plaintext, so the existing entries are re-encrypted before the
                // list is written back; any that fail to encrypt are left out of the rewritten
                // file.
                for (int i = 0; i < existing.Count; i++)
                {
                    try
                    {
                        encryptedExisting.Add(EncryptCredential(existing[i]));
                    }
                    catch (Exception e) { }
                }

                // The new entry goes last, so file order follows the order of insertion.
                credential = EncryptCredential(credential);
                encryptedExisting.Add(credential);

                XmlSerializer serializer = new XmlSerializer(typeof(List<Credential>));

                // FileMode.Create truncates, so the file ends up holding exactly
                // encryptedExisting.
                using (FileStream stream = new FileStream(storagePath, FileMode.Create))
                {
                    serializer.Serialize(stream, encryptedExisting);
                }
            }
            catch (Exception Ex)
            {
                
            }
        }

        /// <summary>
        /// Replaces the active file with a list holding only this credential, dropping all earlier
        /// entries without reading them first. Errors are swallowed.
        /// </summary>
        public void WriteActive(Credential credential)
        {
            try
            {
                string storagePath = CommonAPI.PathHelper.GetO365CredFactoryPath(m_DomainRole);
                List<Credential> encryptedExisting = new List<Credential>();

                try
                {
                    encryptedExisting.Add(EncryptCredential(credential));
                }
                catch (Exception e) { }

                XmlSerializer serializer = new XmlSerializer(typeof(List<Credential>));

                using (FileStream stream = new FileStream(storagePath, FileMode.Create))
                {
                    serializer.Serialize(stream, encryptedExisting);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Replaces the first history entry whose TenantId matches ignoring case, or adds a new
        /// one, then rewrites the history file. Errors are swallowed.
        /// </summary>
        public void WriteHistory(Credential credential)
        {
            try
            {
                string storagePath = CommonAPI.PathHelper.GetO365CredFactoryPathHistory(m_DomainRole);
                List<Credential> existing = ReadAllHistory();
                List<Credential> EncryptedExisting = new List<Credential>();

                // Example: a stored TenantId of ABC and a new one of abc match; the stored entry
                // is removed and the new one appended, so an updated tenant moves to the end of
                // the list.
                var existingCred = existing.FirstOrDefault(x => x.TenantId.Equals(credential.TenantId, StringComparison.OrdinalIgnoreCase));
                if (existingCred != null)
                {
                    existing.Remove(existingCred);
                }

                existing.Add(credential);

                // The list is plaintext here, the new credential included, so every entry is
                // encrypted before the overwrite.
                for (int i = 0; i < existing.Count; i++)
                {
                    try
                    {
                        EncryptedExisting.Add(EncryptCredential(existing[i]));
                    }
                    catch (Exception e) { }
                }

                XmlSerializer serializer = new XmlSerializer(typeof(List<Credential>));

                using (FileStream stream = new FileStream(storagePath, FileMode.Create))
                {
                    serializer.Serialize(stream, EncryptedExisting);
                }
            }
            catch (Exception ex)
            {
            }

        }

        /// <summary>
        /// Matches on TenantId, ignoring case. Returns true only after the matching entry has been
        /// removed and the rest rewritten. Returns false when nothing matches or an exception
        /// occurs.
        /// </summary>
        public bool Remove(Credential objCred)
        {
            try
            {
                // Works on the decrypted list; entries that failed to decrypt are already missing
                // from it, so SaveAll writes the file without them.
                List<Credential> objCredList = ReadAll();
                var existingCred = objCredList.FirstOrDefault(c=> c.TenantId.Equals(objCred.TenantId, StringComparison.OrdinalIgnoreCase));
                if (existingCred == null)
                    return false;
                // Only the first match is removed; other entries with the same TenantId stay.
                objCredList.Remove(existingCred);

                this.SaveAll(objCredList, CommonAPI.PathHelper.GetO365CredFactoryPath(m_DomainRole));
                return true;
            }
            catch(Exception Ex) { return false; }
        }

        /// <summary>
        /// Same steps as Remove, against the history file and ReadAllHistory.
        /// </summary>
        public bool RemoveHistory(Credential objCred)
        {
            try
            {
                List<Credential> objCredList = ReadAllHistory();
                var existingCred = objCredList.FirstOrDefault(c => c.TenantId.Equals(objCred.TenantId, StringComparison.OrdinalIgnoreCase));
                if (existingCred == null)
                    return false;
                objCredList.Remove(existingCred);

                this.SaveAll(objCredList, CommonAPI.PathHelper.GetO365CredFactoryPathHistory(m_DomainRole));
                return true;
            }
            catch (Exception Ex) { return false; }
        }

        /// <summary>
        /// Encrypts and overwrites the given file. Entries that fail to encrypt are skipped; a
        /// failure to write is passed on, so Remove and RemoveHistory return false.
        /// </summary>
        private void SaveAll(List<Credential> credentials, string storagePath)
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(List<Credential>));

                List<Credential> encryptedCredentials = new List<Credential>();
                for (int i = 0; i < credentials.Count; i++)
                {
                    try
                    {
                        encryptedCredentials.Add(EncryptCredential(credentials[i]));
                    }
                    catch (Exception e) { }
                }

                // FileMode.Create truncates the old content before the new list is written.
                using (FileStream stream = new FileStream(storagePath, FileMode.Create))
                {
                    serializer.Serialize(stream, encryptedCredentials);
                }
            }
            catch(Exception Ex) { throw; }
        }

    }
}
