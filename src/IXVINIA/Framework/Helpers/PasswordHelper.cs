/*
 * Encrypts and decrypts strings with TripleDES, using a key derived from a fixed constant, and
 * derives a numeric string from a user name plus the current week of the year. Criptografar and
 * Descriptografar build the same cipher setup: an MD5 hash of the UTF-8 constant as key, ECB mode
 * and PKCS7 padding. That matching setup is what makes Base64 output from one method readable by
 * the other. GetSenhaDinamicaUsuario is independent, so its value changes whenever the week number
 * changes.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace IXVINIA.Framework.Helpers
{
    public static class PasswordHelper
    {
        /// <summary>
        /// Shared by both cipher methods; changing it makes all earlier ciphertext undecryptable.
        /// </summary>
        private const string Key = "ENCRYPTION_KEY_PLACEHOLDER";

        public static string Criptografar(string senha)
        {
            byte[] resultArray;
            var utf8Encoding = new UTF8Encoding();
            var mD5CryptoServiceProvider = new MD5CryptoServiceProvider();
            // MD5 yields 16 bytes, which TripleDES accepts as a two-part key, so any constant
            // length works.
            var chave = mD5CryptoServiceProvider.ComputeHash(utf8Encoding.GetBytes(Key));
            var tripleDESCryptoServiceProvider = new TripleDESCryptoServiceProvider();
            tripleDESCryptoServiceProvider.Key = chave;
            // ECB uses no IV, so the same input always encrypts to the same output and nothing
            // beyond the key must be stored.
            tripleDESCryptoServiceProvider.Mode = CipherMode.ECB;
            tripleDESCryptoServiceProvider.Padding = PaddingMode.PKCS7;
            // A null input throws here, before the try block.
            var bytes = utf8Encoding.GetBytes(senha);

            try
            {
                var cryptoTransform = tripleDESCryptoServiceProvider.CreateEncryptor();
                resultArray = cryptoTransform.TransformFinalBlock(bytes, 0, bytes.Length);
            }
            finally
            {
                // Runs even when the transform throws, so the key material is wiped on failure
                // too.
                tripleDESCryptoServiceProvider.Clear();
                mD5CryptoServiceProvider.Clear();
            }

            return Convert.ToBase64String(resultArray);
        }

        public static string Descriptografar(string senhaCriptografada)
        {
            byte[] bytes;
            var utf8Encoding = new UTF8Encoding();
            var mD5CryptoServiceProvider = new MD5CryptoServiceProvider();
            var chave = mD5CryptoServiceProvider.ComputeHash(utf8Encoding.GetBytes(Key));
            var tripleDESCryptoServiceProvider = new TripleDESCryptoServiceProvider();
            tripleDESCryptoServiceProvider.Key = chave;
            tripleDESCryptoServiceProvider.Mode = CipherMode.ECB;
            tripleDESCryptoServiceProvider.Padding = PaddingMode.PKCS7;
            // Malformed Base64 throws FormatException; a wrong key or altered data usually fails
            // at the PKCS7 padding check in TransformFinalBlock.
            var bytesCriptografados = Convert.FromBase64String(senhaCriptografada);

            try
            {
                var cryptoTransform = tripleDESCryptoServiceProvider.CreateDecryptor();
                bytes = cryptoTransform.TransformFinalBlock(bytesCriptografados, 0, bytesCriptografados.Length);
            }
            finally
            {
                tripleDESCryptoServiceProvider.Clear();
                mD5CryptoServiceProvider.Clear();
            }

            return utf8Encoding.GetString(bytes);
        }

        public static string GetSenhaDinamicaUsuario(string nomeUsuario)
        {
            var passToInt = "56648";
            var num = 0;
            var i = 0;
            var num2 = 0;
            // Multiplies each character code by a digit of passToInt, cycling through the digits,
            // and sums the products; for example "ab" gives 97*5 + 98*6 = 1073.
            while (i < nomeUsuario.Length)
            {
                // A null name throws at Length; an empty name skips the loop, leaving num 0.
                var ch = Convert.ToChar(nomeUsuario.Substring(i, 1));
                var num3 = Convert.ToInt32(ch);
                if (num2 > passToInt.Length - 1) num2 = 0;
                var num4 = Convert.ToInt32(passToInt.Substring(num2, 1));
                num3 *= num4;
                num += num3;
                i++;
                num2++;
            }

            // Picks the digit after the last one used, so the week multiplier depends on the name
            // length; for "ab" it is 6.
            if (num2 > passToInt.Length - 1) num2 = 0;
            var num5 = Convert.ToInt32(passToInt.Substring(num2, 1));
            var calendar = CultureInfo.InvariantCulture.Calendar;
            // Week 1 starts on 1 January and weeks turn on Monday, using local time; at week 10,
            // "ab" yields 1073 + 60 = "1133".
            var weekOfYear = calendar.GetWeekOfYear(DateTime.Now, CalendarWeekRule.FirstDay, DayOfWeek.Monday);
            num += weekOfYear * num5;
            return num.ToString();
        }
    }
}
