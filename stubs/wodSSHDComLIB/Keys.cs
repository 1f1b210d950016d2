// Stand-in for the wodSSHD COM component, which can't be had here: the server's host keys, kept
// in the XML text that the framework's key classes read and write.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.DevTunnels.Ssh;
using Microsoft.DevTunnels.Ssh.Algorithms;

namespace wodSSHDComLIB
{
    public class Keys
    {
        private readonly Dictionary<SSHKeyTypes, AsymmetricAlgorithm> _keys = new Dictionary<SSHKeyTypes, AsymmetricAlgorithm>();

        public void Generate(SSHKeyTypes keyType, int bits)
        {
            switch (keyType)
            {
                case SSHKeyTypes.Base64SSH2RSA:
                    _keys[keyType] = new RSACryptoServiceProvider(bits);
                    break;
                case SSHKeyTypes.Base64SSH2DSS:
                    _keys[keyType] = new DSACryptoServiceProvider(bits);
                    break;
                default:
                    throw new NotSupportedException("Unsupported key type " + keyType);
            }
        }

        public void Save(SSHKeyTypes keyType, string file, string password)
        {
            File.WriteAllText(file, _keys[keyType].ToXmlString(true));
        }

        /// <summary>Replaces a loaded key of the same type.</summary>
        public void Load(string file, string password)
        {
            var xml = File.ReadAllText(file);
            var isRsa = xml.Contains("<RSAKeyValue>");
            AsymmetricAlgorithm key = isRsa ? (AsymmetricAlgorithm)RSA.Create() : DSA.Create();
            key.FromXmlString(xml);
            _keys[isRsa ? SSHKeyTypes.Base64SSH2RSA : SSHKeyTypes.Base64SSH2DSS] = key;
        }

        /// <summary>The keys offered to clients: RSA only, the SSH library has no ssh-dss.</summary>
        internal SshServerCredentials ToCredentials()
        {
            return new SshServerCredentials(_keys.Values.OfType<RSA>().Select(rsa =>
            {
                var pair = new SshRsaKeyPair();
                pair.ImportParameters(rsa.ExportParameters(true));
                return (IKeyPair)pair;
            }).ToArray());
        }

        /// <summary>
        /// The SSH library writes the signature's name (rsa-sha2-512) into the host key blob, which
        /// SSH.NET, PuTTY and WinSCP refuse; the blob always names the key type ssh-rsa.
        /// </summary>
        private class SshRsaKeyPair : Rsa.KeyPair, IKeyPair
        {
            public SshRsaKeyPair() : base(null)
            {
            }

            Microsoft.DevTunnels.Ssh.Buffer IKeyPair.GetPublicKeyBytes(string algorithmName)
            {
                return GetPublicKeyBytes("ssh-rsa");
            }
        }
    }
}
