using System;
using System.Security.Cryptography;
using System.Text;

// The class supports hashing of user passwords and their verification. The computed hash includes
// a randomly generated salt, whose purpose is to enhance storage security. The salt is appended
// to the hash prior to encoding the result to base64 string.
//
// Two class methods are provided: ComputeHash to calculate the hash, and VerifyHash to check
// if a previously computed hash is equal to a string that the user wants to verify.
//
// There are 5 hashing algorithms that can be specified by name in both methods: MD5 (128-bit),
// SHA1 (160-bit), SHA256 (256-bit), SHA384 (384-bit), and SHA512 (512-bit). If invalid
// algorithm name is specified, the code will use MD5. Actual instances of hashing algorithms
// are created directly for the selected algorithm and used through the HashAlgorithm class,
// an abstract class that serves as a base for all hashing algorithm classes.
//
// ---
// You need to use this class as follows...
//
// To create a hash from a plain text password and store it as a base64-encoded string:
//
//   string plainTextPassword = "My secret password";
//   string base64Hash = SimpleHash.ComputeHash(plainTextPassword, "SHA384", null);
//   ... save base64Hash to persistent store
//
// To verify if a new password matches the one we have saved in the persistent store:
//
//   string plainTextPassword = "My secret password";
//   string base64Hash = ... load the base64-encoded hash from persistent store
//   if (SimpleHash.VerifyHash(plainTextPassword, "SHA384", base64Hash))
//   {
//       ... password is valid
//   }
//   else
//   {
//       ... password is invalid
//   }
//
public class SimpleHash
{
    // Computes a hash from the given plain text value and returns a base64-encoded
    // result. Before the computation, a random salt will be generated and appended
    // to the plain text. This salt is stored at the end of the hash value, so it can
    // be used later for hash verification.
    //
    // Parameters:
    //   plainText     - Plaintext value to be hashed. The function does not
    //                   check whether this parameter is null.
    //   hashAlgorithm - Name of the hash algorithm. Allowed values are: "MD5", "SHA1",
    //                   "SHA256", "SHA384", and "SHA512" (if any other value is
    //                   specified, MD5 hashing algorithm will be used). This value
    //                   is case-insensitive.
    //   saltBytes     - Salt bytes. This parameter can be null, in which case
    //                   a random salt will be generated and added to the hash.
    //
    // Return Value:
    //   Hash value formatted as a base64-encoded string.
    public static string ComputeHash(string plainText, string hashAlgorithm, byte[] saltBytes)
    {
        // If salt is not specified, generate it on the fly.
        if (saltBytes == null)
        {
            // Define min and max salt sizes.
            int minSaltSize = 4;
            int maxSaltSize = 8;

            // Generate a random number for the size of the salt.
            Random random = new Random();
            int saltSize = random.Next(minSaltSize, maxSaltSize);

            // Allocate a byte array, which will hold the salt.
            saltBytes = new byte[saltSize];

            // Initialize a cryptographically secure random number generator.
            RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();

            // Fill the salt with cryptographically strong byte values.
            rng.GetNonZeroBytes(saltBytes);
            rng.Dispose();
        }

        // Convert plain text into a byte array.
        byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);

        // Allocate array, which will hold plain text and salt.
        byte[] plainTextWithSaltBytes =
                new byte[plainTextBytes.Length + saltBytes.Length];

        // Copy plain text bytes into resulting array.
        for (int i = 0; i < plainTextBytes.Length; i++)
            plainTextWithSaltBytes[i] = plainTextBytes[i];

        // Append salt bytes to the resulting array.
        for (int i = 0; i < saltBytes.Length; i++)
            plainTextWithSaltBytes[plainTextBytes.Length + i] = saltBytes[i];

        // Because we support multiple hashing algorithms, we must define
        // hash object as a common (abstract) base class. We will specify the
        // actual hashing algorithm class later during object creation.
        HashAlgorithm hash;

        // Make sure hashing algorithm name is specified.
        if (hashAlgorithm == null)
            hashAlgorithm = "";

        // Initialize appropriate hashing algorithm class.
        switch (hashAlgorithm.ToUpper())
        {
            case "SHA1":
                hash = new SHA1Managed();
                break;

            case "SHA256":
                hash = new SHA256Managed();
                break;

            case "SHA384":
                hash = new SHA384Managed();
                break;

            case "SHA512":
                hash = new SHA512Managed();
                break;

            default:
                hash = new MD5CryptoServiceProvider();
                break;
        }

        // Compute hash value of our plain text with appended salt.
        byte[] hashBytes = hash.ComputeHash(plainTextWithSaltBytes);
        hash.Dispose();

        // Create array which will hold hash and original salt bytes.
        byte[] hashWithSaltBytes = new byte[hashBytes.Length +
                                            saltBytes.Length];

        // Copy hash bytes into resulting array.
        for (int i = 0; i < hashBytes.Length; i++)
            hashWithSaltBytes[i] = hashBytes[i];

        // Append salt bytes to the result.
        for (int i = 0; i < saltBytes.Length; i++)
            hashWithSaltBytes[hashBytes.Length + i] = saltBytes[i];

        // Convert result into a base64-encoded string.
        string hashValue = Convert.ToBase64String(hashWithSaltBytes);

        // Return the result.
        return hashValue;
    }

    // Compares a hash of the specified plain text valued to a given hash
    // value. Plain text is hashed with the same salt value as the original
    // hash.
    //
    // Parameters:
    //   plainText     - Plain text to be verified against the specified hash.
    //                   The function does not check whether this parameter is null.
    //   hashAlgorithm - Name of the hash algorithm. Allowed values are: "MD5", "SHA1",
    //                   "SHA256", "SHA384", and "SHA512" (if any other value is
    //                   specified, MD5 hashing algorithm will be used). This value
    //                   is case-insensitive.
    //   hashValue     - Base64-encoded hash value produced by ComputeHash function.
    //                   This value includes the original salt appended to it.
    //
    // Return Value:
    //   If computed hash mathes the specified hash the function the return value
    //   is true; otherwise, the function returns false.
    public static bool VerifyHash(string plainText, string hashAlgorithm, string hashValue)
    {
        // Convert base64-encoded hash value into a byte array.
        byte[] hashWithSaltBytes = Convert.FromBase64String(hashValue);

        // We must know size of hash (without salt).
        int hashSizeInBits, hashSizeInBytes;

        // Make sure that hashing algorithm name is specified.
        if (hashAlgorithm == null)
            hashAlgorithm = "";

        // Size of hash is based on the specified algorithm.
        switch (hashAlgorithm.ToUpper())
        {
            case "SHA1":
                hashSizeInBits = 160;
                break;

            case "SHA256":
                hashSizeInBits = 256;
                break;

            case "SHA384":
                hashSizeInBits = 384;
                break;

            case "SHA512":
                hashSizeInBits = 512;
                break;

            default: // Must be MD5
                hashSizeInBits = 128;
                break;
        }

        // Convert size of hash from bits to bytes.
        hashSizeInBytes = hashSizeInBits / 8;

        // Make sure that the specified hash value is long enough.
        if (hashWithSaltBytes.Length < hashSizeInBytes)
            return false;

        // Allocate array to hold original salt bytes retrieved from hash.
        byte[] saltBytes = new byte[hashWithSaltBytes.Length -
                                    hashSizeInBytes];

        // Copy salt from the end of the hash to the new array.
        for (int i = 0; i < saltBytes.Length; i++)
            saltBytes[i] = hashWithSaltBytes[hashSizeInBytes + i];

        // Compute a new hash string.
        string expectedHashString =
                    ComputeHash(plainText, hashAlgorithm, saltBytes);

        // If the computed hash matches the specified hash,
        // the plain text value must be correct.
        return (hashValue == expectedHashString);
    }
}
