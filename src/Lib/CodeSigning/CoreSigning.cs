/*
 * RSA signature check. publicKey is an RSA public key in the XML form
 * (<RSAKeyValue><Modulus>..</Modulus><Exponent>..</Exponent></RSAKeyValue>), signature is the
 * base64 text of a PKCS #1 v1.5 signature over the SHA-1 hash of the UTF-8 bytes of data.
 * Anything that does not verify, including a signature that is not base64, gives false.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace BRANENO.Lib.CodeSigning
{
    public static class CoreSigning
    {
        public static bool VerifyDigitalSignature(string data, string signature, string publicKey)
        {
            try
            {
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(publicKey);
                    return rsa.VerifyData(Encoding.UTF8.GetBytes(data), "SHA1", Convert.FromBase64String(signature));
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("exception VerifyDigitalSignature:{0}", e.Message);
                return false;
            }
        }
    }
}
