using System.Collections.Specialized;
using System.Configuration;

namespace ValteMex.Sftp.Service
{
    /// <summary>Application settings from SftpService.exe.config.</summary>
    internal sealed class ServiceSettings : ApplicationSettingsBase
    {
        public static ServiceSettings Default { get; } = (ServiceSettings)Synchronized(new ServiceSettings());

        /// <summary>The host key types to load: rsa, dsa, ecdsa.</summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("<ArrayOfString><string>rsa</string></ArrayOfString>")]
        public StringCollection Keys => (StringCollection)this["Keys"];
    }
}
