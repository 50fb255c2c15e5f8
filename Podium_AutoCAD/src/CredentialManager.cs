using System.IO.IsolatedStorage;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Secure credential storage manager for Podium AutoCAD application.
/// </summary>
/// <remarks>
/// <para>Uses Windows Data Protection API (DPAPI) for encryption.</para>
/// <para>Stores credentials using Isolated Storage (user-specific).</para>
/// <para>Credentials are encrypted with CurrentUser scope (only decryptable by same Windows user).</para>
/// <para>Format: "username|||password|||tenant" (delimiter-based).</para>
/// <para><b>Security Notes:</b></para>
/// <para>- Encrypted with Windows DPAPI</para>
/// <para>- Only decryptable by the same Windows user who encrypted them</para>
/// <para>- Decrypted bytes are wiped from memory after reading</para>
/// <para>WARNING: If encrypted data cannot be decrypted, credentials are LOST (no recovery).</para>
/// </remarks>
public static class CredentialManager
{
    /// <summary>
    /// Credentials file name (stored in Isolated Storage).
    /// </summary>
    private const string CredentialsFileName = "app_credentials.bin";

    /// <summary>
    /// Additional entropy salt for DPAPI.
    /// </summary>
    /// <remarks>
    /// <para>The same entropy must be provided to Unprotect() as well.</para>
    /// </remarks>
    private static readonly byte[] AdditionalEntropy = Encoding.UTF8.GetBytes("YourAppSpecificSalt");

    /// <summary>
    /// Saves user credentials (username, password, and tenant) securely using Windows DPAPI and Isolated Storage.
    /// </summary>
    /// <param name="username">Username (e.g., "user@company.example"). Cannot be null or empty.</param>
    /// <param name="password">Plain-text password. Will be encrypted with Windows DPAPI. Cannot be null or empty.</param>
    /// <param name="tenant">Server URL stored alongside the credentials. Can be null or empty.</param>
    /// <exception cref="ArgumentException">If username or password is null/empty.</exception>
    /// <remarks>
    /// <para><b>Process:</b></para>
    /// <para>1. Validates username and password not empty</para>
    /// <para>2. Formats credentials as "username|||password|||tenant"</para>
    /// <para>3. Encrypts with DPAPI (CurrentUser scope, AdditionalEntropy)</para>
    /// <para>4. Writes to Isolated Storage (user-specific)</para>
    /// </remarks>
    public static void SaveCredentials(string username, string password, string tenant)
    {
        // Tenant is not checked: a null or empty tenant is written as an empty third field, and
        // LoadCredentials then returns "" for it rather than null.
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
        {
            throw new ArgumentException("Username and password cannot be empty");
        }

        // Format as simple delimited string
        var credData = $"{username}|||{password}|||{tenant}";

        // Encrypt with Windows DPAPI (native Windows API)
        var encryptedData = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(credData),
            AdditionalEntropy,
            DataProtectionScope.CurrentUser  // Only accessible by same user who encrypted
        );

        // Store in Isolated Storage (user-specific)
        using (var storage = IsolatedStorageFile.GetUserStoreForApplication())
        using (var stream = new IsolatedStorageFileStream(CredentialsFileName, FileMode.Create, FileAccess.Write, storage))
        {
            // FileMode.Create truncates any earlier file, so only one credential set is ever kept.
            // The file holds the raw DPAPI output with no header.
            stream.Write(encryptedData, 0, encryptedData.Length);
        }
    }

    /// <summary>
    /// Loads user credentials from secure storage, decrypting them with Windows DPAPI.
    /// </summary>
    /// <returns>
    /// Tuple with (username, password, tenant); all null if no stored credentials or if decryption fails.
    /// </returns>
    /// <remarks>
    /// <para><b>Process:</b></para>
    /// <para>1. Attempts to read encrypted data from Isolated Storage</para>
    /// <para>2. Decrypts with DPAPI (same user + entropy used for encryption)</para>
    /// <para>3. Parses "username|||password|||tenant" format</para>
    /// <para>4. Returns tuple (username, password, tenant)</para>
    /// <para>5. Wipes decrypted byte[] from memory</para>
    /// <para>Returns (null, null, null) in these cases:</para>
    /// <para>- Credentials file does not exist (first-time user)</para>
    /// <para>- DPAPI decryption fails (wrong user, corrupted data, different machine)</para>
    /// <para>- Data format is invalid (not 3 delimiter-separated parts)</para>
    /// <para>- Any Isolated Storage I/O error</para>
    /// <para>Silently fails if decryption fails. Caller must handle (null, null, null) gracefully.</para>
    /// </remarks>
    public static (string username, string password, string tenant) LoadCredentials()
    {
        // Every failure ends in the same all-null tuple, so callers cannot tell "never saved" from
        // "unreadable". That covers a missing store, an I/O error, or Unprotect throwing for
        // another Windows user or altered bytes.
        try
        {
            using (var storage = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // Checking first keeps the normal first-run case out of the exception path.
                if (!storage.FileExists(CredentialsFileName))
                {
                    return (null, null, null);
                }

                byte[] encryptedData;
                using (var stream = new IsolatedStorageFileStream(CredentialsFileName, FileMode.Open, FileAccess.Read, storage))
                {
                    encryptedData = new byte[stream.Length];
                    stream.Read(encryptedData, 0, encryptedData.Length);
                }

                // Decrypt with Windows DPAPI (requires same user + entropy)
                var decryptedData = ProtectedData.Unprotect(
                    encryptedData,
                    AdditionalEntropy,
                    DataProtectionScope.CurrentUser
                );

                // The string must be decoded before the clear below, because the clear zeroes this
                // same array.
                var credDataString = Encoding.UTF8.GetString(decryptedData);
                // Only this byte buffer is zeroed. credDataString and the returned strings are
                // separate objects that the clear does not reach.
                Array.Clear(decryptedData, 0, decryptedData.Length);  // Wipe decrypted data from memory

                // Parse format: "username|||password|||tenant"
                var parts = credDataString.Split(new[] { "|||" }, StringSplitOptions.None);
                // StringSplitOptions.None keeps empty fields, so an empty tenant still gives three
                // parts: "u|||p|||" becomes ["u", "p", ""]. Any other count is treated as no
                // credentials.
                if (parts.Length != 3)
                {
                    return (null, null, null);
                }

                return (parts[0], parts[1], parts[2]);
            }
        }
        catch
        {
            // Silently fail if decryption fails
            return (null, null, null);
        }
    }

    /// <summary>
    /// Deletes stored credentials from Isolated Storage.
    /// </summary>
    /// <remarks>
    /// <para><b>Process:</b></para>
    /// <para>1. Checks if credentials file exists</para>
    /// <para>2. Removes file from Isolated Storage</para>
    /// <para>3. Silently succeeds if file doesn't exist</para>
    /// </remarks>
    public static void DeleteCredentials()
    {
        // Unlike LoadCredentials, exceptions from the store propagate here; LoginExecute catches
        // them.
        using (var storage = IsolatedStorageFile.GetUserStoreForApplication())
        {
            // A missing file is a no-op, so this can run on every login without Remember Me.
            if (storage.FileExists(CredentialsFileName))
            {
                storage.DeleteFile(CredentialsFileName);
            }
        }
    }
}
