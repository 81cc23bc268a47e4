/*
 * Scrambles a string reversibly by XOR with a repeating key and writes the result as hex text.
 * Also computes a one-byte XOR checksum of a string. Encrypt and Decrypt must use the same key,
 * and Decrypt accepts only the hex format that Encrypt produces.
 */
using System;

namespace AlnoVex.Helpers
{
    class PRIDETRAEncryptionHelper
    {
        /// <summary>
        /// Encrypt takes a string and an encryption key and
        /// returns the original string with simple encrypted
        /// </summary>
        /// 
        /// <param name="str"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string Encrypt(string str, string key)
        {
            string ss = "";
            int l = 0;
            // Each character is XORed with the next key character, cycling through the key, and
            // written as two uppercase hex digits. For example, 'A' (65) with key character 'B'
            // (66) gives 3, written "03". An empty key makes key[l] throw whenever str is
            // non-empty.
            for (int i = 0; i < str.Length; i++)
            {
                char s1 = str[i];
                char s = ' ';
                char l1 = key[l];
                l++;
                if (l >= key.Length) l = 0;
                s = (char)(s1 ^ l1);
                // The two digits stay within 0–F only while the XOR result is below 256, so
                // characters are expected in that range.
                char s2 = (char)(s / 16);
                char s3 = (char)(s - s2 * 16);

                // Values 10–15 map to 'A'–'F' (65 upward), and 0–9 map to '0'–'9' (48 upward).
                if (s2 > 9) s2 = (char)(s2 - 10 + 65); else s2 = (char)(s2 + 48);
                if (s3 > 9) s3 = (char)(s3 - 10 + 65); else s3 = (char)(s3 + 48);
                ss += s2.ToString();
                ss += s3.ToString();
            }

            return ss;
        }

        /// <summary>
        /// Decrypt takes an encrypted string and the encryption key
        /// and returns the original string
        /// </summary>
        /// <param name="str"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string Decrypt(string str, string key)
        {
            string ss = "";
            int l = 0;
            string k = "";
            // The first pass turns each pair of hex digits back into one character. The input
            // length must be even, or str[i + 1] goes out of range, and any character above '9' is
            // read as an uppercase letter digit.
            for (int i = 0; i < str.Length; i = i + 2)
            {
                char s2 = str[i];
                char s3 = str[i + 1];
                if (s2 > 57) s2 = (char)(s2 - 65 + 10); else s2 = (char)(s2 - 48);
                if (s3 > 57) s3 = (char)(s3 - 65 + 10); else s3 = (char)(s3 - 48);
                char s = (char)(s2 * 16 + s3);
                k += s.ToString();
            }
            // The second pass XORs with the key again from its first character, matching Encrypt's
            // key positions.
            for (int i = 0; i < k.Length; i++)
            {
                char s = k[i];
                char s1 = ' ';
                char l1 = key[l];
                l++;
                if (l >= key.Length) l = 0;
                s1 = (char)(s ^ l1);
                ss += s1.ToString();
            }
            return ss;
        }
        /// <summary>
        /// Возвращает контрольную сумму строки в виде 2-байтового шестнадцатеричного значения. Предназначено, в основном для паролей (контроль того, что пароль сменен).
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string Hash(string str)
        {
            string ss = "";
            char h = '\0';
            for (int i = 0; i < str.Length; i++)
            {
                char s = str[i];
                // XORs all characters together, so order does not matter and a repeated pair
                // cancels out. For example, "aa" gives 0, which is written "00", and an empty
                // string also gives "00".
                h = (char)(s ^ h);
            }
            // Splits into two hex digits in the same way as Encrypt, which assumes the result is
            // below 256.
            byte h1 = (byte)(h / 16);
            byte h2 = (byte)(h - h1 * 16);
            if (h1 > 9) h1 = (byte)(h1 - 10 + 65); else h1 = (byte)(h1 + 48);
            if (h2 > 9) h2 = (byte)(h2 - 10 + 65); else h2 = (byte)(h2 + 48);
            ss += Convert.ToChar(h1).ToString();
            ss += Convert.ToChar(h2).ToString();
            return ss;
        }

    }
}
