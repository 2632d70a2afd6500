/*
 * Encrypts and decrypts strings with Triple DES, as string extension methods. Both methods derive
 * the key the same way from the passphrase, so TDESDecrypt reverses TDESEncrypt when given the
 * same passphrase. Ciphertext is carried as Base64 and plaintext as UTF-8.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace EncryptionService
{
    public static class Encryption
    {
        public static string TDESEncrypt (this string toencrypt, string encryptionkey)
        {
            
            byte[] keyArray;
            UTF8Encoding utf8EncryptionObject = new UTF8Encoding();
            
            
            MD5CryptoServiceProvider myMD5 = new MD5CryptoServiceProvider();
            // MD5 of the UTF-8 passphrase always yields 16 bytes, a length TripleDES accepts as
            // its key.
            keyArray = myMD5.ComputeHash(utf8EncryptionObject.GetBytes(encryptionkey));
            TripleDESCryptoServiceProvider myTripleDES = new TripleDESCryptoServiceProvider();
            myTripleDES.Key = keyArray;
            // ECB needs no IV, so none is stored with the output.
            myTripleDES.Mode = CipherMode.ECB;
            // PKCS7 pads to whole 8-byte blocks. For example, 5 bytes become 8 cipher bytes (12
            // Base64 characters), and exactly 8 bytes gain a full block, giving 16.
            myTripleDES.Padding = PaddingMode.PKCS7;
            byte[] Textbytes = utf8EncryptionObject.GetBytes(toencrypt); 
            byte[] output;
            try
            {
                ICryptoTransform cTransform = myTripleDES.CreateEncryptor();
                output = (cTransform.TransformFinalBlock(Textbytes, 0, Textbytes.Length));
            }
            finally
            {
                
                // Runs even when the transform throws, so both providers are always released.
                myTripleDES.Clear();
                myMD5.Clear();
            }
            return Convert.ToBase64String(output);
        } 
        
        
        
        public static string TDESDecrypt (this string todecrypt, string encryptionkey)
        {
            
            byte[] keyArray;
            UTF8Encoding utf8EncryptionObject = new UTF8Encoding();
            
            MD5CryptoServiceProvider myMD5 = new MD5CryptoServiceProvider();
            keyArray = myMD5.ComputeHash(utf8EncryptionObject.GetBytes(encryptionkey));
            TripleDESCryptoServiceProvider myTripleDES = new TripleDESCryptoServiceProvider();
            myTripleDES.Key = keyArray;
            myTripleDES.Mode = CipherMode.ECB;
            myTripleDES.Padding = PaddingMode.PKCS7;
            // Text that is not valid Base64 throws here, before the try block.
            byte[] Textbyte = Convert.FromBase64String(todecrypt);
            byte[] output;
            try
            {
                ICryptoTransform cTransform = myTripleDES.CreateDecryptor(); 
                output = cTransform.TransformFinalBlock(Textbyte, 0, Textbyte.Length);
            }
            finally
            {
                
                myTripleDES.Clear();
                myMD5.Clear();
            }
            return utf8EncryptionObject.GetString(output);
        }


    }
    
    

}
