/*
 * Persists three user-id strings and a file counter as DPAPI-encrypted text, one file per value.
 * Save methods overwrite their file and swallow every error. The id Retrive methods return the
 * decrypted text when the file exists, create it holding the encrypted word Empty and return Empty
 * when it does not, and return null on any failure. DemoFileCRetrive returns 0 whenever no valid
 * number can be read.
 */
using CommonAPI;
using System;

namespace LocalOprations
{
public static class DemoUserTrack
{
    /// <summary>
    /// Both constants hold the same file name, so the id files differ only by the first argument
    /// passed to PathHelper.GetSOPath.
    /// </summary>
    const string DemoMailCD = "CD.txt";
    const string DemoDriveCD = "CD.txt";

    public static void DemoUserIDMailSave(string plainText)
    {
        try
        {
            string filePath = PathHelper.GetSOPath("SOBM", DemoMailCD);

            string encrypted = DpapiEncryption.Encrypt(plainText);

            System.IO.File.WriteAllText(filePath, encrypted);

        } catch(Exception Ex) { }
    }

    public static void DemoUserIdDriveSave(string plainText)
    {
        try
        {
            string filePath = PathHelper.GetSOPath("SOBD", DemoMailCD);

            string encrypted = DpapiEncryption.Encrypt(plainText);

            System.IO.File.WriteAllText(filePath, encrypted);

        }  catch(Exception Ex) { }
    }

    public static void DemoUserIdShareSave(string plainText)
    {
        try
        {
            string filePath = PathHelper.GetSOPath("SOOBM", DemoMailCD);

            string encrypted = DpapiEncryption.Encrypt(plainText);

            System.IO.File.WriteAllText(filePath, encrypted);

        } catch(Exception Ex) { }
    }

    /// <summary>
    /// Returns the string Empty when nothing was saved, the stored id when present, or null after
    /// an error such as data encrypted by another Windows user.
    /// </summary>
    public static string DemoUserIdMailRetrive()
    {
        try
        {
            string filePath = PathHelper.GetSOPath("SOBM", DemoMailCD);

            if (System.IO.File.Exists(filePath))
            {
                string encrypted = System.IO.File.ReadAllText(filePath);
                return DpapiEncryption.Decrypt(encrypted);
            } else
            {
                // Seeding the file means later calls take the read branch and decrypt the stored
                // Empty.
                string plainText = "Empty";
                string encrypted = DpapiEncryption.Encrypt(plainText);
                System.IO.File.WriteAllText(filePath, encrypted);
                return plainText;
            }

        }
        catch (Exception Ex) {}
        return null;

    }

    /// <summary>
    /// Same steps as DemoUserIdMailRetrive, for the file under SOOBM.
    /// </summary>
    public static string DemoUserIdShareRetrive()
    {
        try
        {
            string filePath = PathHelper.GetSOPath("SOOBM", DemoMailCD);

            if (System.IO.File.Exists(filePath))
            {
                string encrypted = System.IO.File.ReadAllText(filePath);
                return DpapiEncryption.Decrypt(encrypted);
            }
            else
            {
                string plainText = "Empty";
                string encrypted = DpapiEncryption.Encrypt(plainText);
                System.IO.File.WriteAllText(filePath, encrypted);
                return plainText;
            }

        }
        catch (Exception Ex) { }
        return null;

    }
    /// <summary>
    /// Same steps, for the file under SOBD; DemoDriveCD equals DemoMailCD, so this reads the file
    /// DemoUserIdDriveSave writes.
    /// </summary>
    public static string DemoUserIdDriveRetrive()
    {
        try
        {
            string filePath = PathHelper.GetSOPath("SOBD", DemoDriveCD);

            if (System.IO.File.Exists(filePath))
            {
                string encrypted = System.IO.File.ReadAllText(filePath);
                return DpapiEncryption.Decrypt(encrypted);
            }
            else
            {
                string plainText = "Empty";
                string encrypted = DpapiEncryption.Encrypt(plainText);
                System.IO.File.WriteAllText(filePath, encrypted);
                return plainText;
            }  
        }
        catch (Exception Ex) { }
        return null;

    }

    /// <summary>
    /// Stores the count as its decimal text, encrypted; for example, 7 is saved as the encrypted
    /// string 7.
    /// </summary>
    public static void DemoFileCSave(int count)
    {
        try
        {
            string filePath = PathHelper.GetDemoFileCount();

            string encrypted = DpapiEncryption.Encrypt(Convert.ToString(count));

            System.IO.File.WriteAllText(filePath, encrypted);

        } catch (Exception Ex) { }
    }

    public static int DemoFileCRetrive()
    {

        try
        {
            string filePath = PathHelper.GetDemoFileCount();

            if (System.IO.File.Exists(filePath))
            {
                string encrypted = System.IO.File.ReadAllText(filePath);
                // A blank file counts as zero without being decrypted.
                if (string.IsNullOrWhiteSpace(encrypted))
                    return 0;
                string plain = DpapiEncryption.Decrypt(encrypted);

                // Text that does not parse as an integer, for example abc, falls through to 0, as
                // do a missing file and a decryption error.
                if (int.TryParse(plain, out int ObjCount))
                    return ObjCount;
            }

        } catch (Exception Ex) { }
        return 0;
    }
}
}
