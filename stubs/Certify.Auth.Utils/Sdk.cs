// Stand-in for the maker's SDK (Certify.Auth.Utils): settings, the kiosk's data folder, the
// credential vault, the card reader service and the Windows sign-in, behind the stand-in server.
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Certify.Auth.Utils.DataModels;
using NLog;

namespace Certify.Auth.Utils
{
    public static class LifeCycleManager
    {
        private static readonly Logger log = LogManager.GetLogger("dam-sdk");
        private static AdvConfiguration settings;

        public static void Initialize(bool allowSessions, bool isDam)
        {
            log.Info($"Initialize data folder {Files.CreateAndGetDataFolder()}, {DamServer.Instance.Users.Count} users on the server");
        }

        /// <summary>
        /// The kiosk's settings from the server; refresh reads them again.
        /// </summary>
        public static AdvConfiguration GetAdvConfig(bool refresh = true)
        {
            if (refresh || settings == null)
                settings = DamServer.ReadSettings();
            return settings;
        }
    }

    public static class CertifyAuthSettings
    {
        public static string AppVersion => Assembly.GetEntryAssembly()?.GetName().Version?.ToString();

        public static Task<LocalApplicationSettings> RefreshAppAuthSettings() => Task.FromResult(new LocalApplicationSettings
        {
            ApplicationConfiguration = new ApplicationConfiguration { AdvancedConfiguration = [LifeCycleManager.GetAdvConfig()] }
        });
    }

    public static class Files
    {
        /// <summary>
        /// The kiosk's data folder, made when missing: its logs, its logo and the card reader's
        /// taps.
        /// </summary>
        public static string CreateAndGetDataFolder() =>
            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MibeRen", "DamApp")).FullName;
    }

    public static class ServerApi
    {
        public static Task SaveToVault(string samAccountName, string uniqueUserId, string domain, string password, CancellationToken token, string appName = null)
        {
            lock (DamServer.Instance)
            {
                DamServer.Instance.Vault[$"{appName}/{uniqueUserId}/{samAccountName}"] = password;
            }
            return Task.CompletedTask;
        }
    }

    public abstract class BaseBindables : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// The card reader service. A tap is a file named card.txt holding a card number, put in the
    /// kiosk's data folder; the reader takes it.
    /// </summary>
    public class BioServiceHelper
    {
        private static string TapFile => Path.Combine(Files.CreateAndGetDataFolder(), "card.txt");

        public static bool ServiceRunning() => Directory.Exists(Path.GetDirectoryName(TapFile));

        /// <summary>
        /// Waits, until the token is cancelled, for a tap.
        /// </summary>
        public async Task<RfidModal> GetRfidData(string appName, CancellationToken token)
        {
            while (true)
            {
                if (File.Exists(TapFile))
                {
                    var card = File.ReadAllText(TapFile).Trim();
                    File.Delete(TapFile);
                    return new RfidModal { CardData = card, Timestamp = DateTime.Now, Code = 1 };
                }
                await Task.Delay(200, token);
            }
        }
    }

    /// <summary>
    /// The Windows sign-in: it accepts a user the server knows, by name or principal name, with
    /// that user's password.
    /// </summary>
    public class LogonHelper
    {
        public bool LogonUser(bool interactive, int logonType, string username, string domain, string password,
            ref IntPtr inCredBuffer, ref int inCredSize, ref LogonStatus failureCode, bool isDam)
        {
            lock (DamServer.Instance)
            {
                var user = DamServer.Instance.UserNamed(username);
                var accepted = user != null && user.Password == password;
                failureCode = accepted ? LogonStatus.Success : LogonStatus.LogonFailure;
                return accepted;
            }
        }
    }

    public static class ComputerInfo
    {
        public static ComputerJoinType JoinType { get; private set; }

        public static void Initialize() => JoinType = DamServer.Instance.JoinType;
    }
}

namespace Auth.Services
{
    using Certify.Auth.Utils;

    public class DataServiceInterface
    {
        /// <summary>
        /// Copies the kiosk's log files into the stand-in server's folder.
        /// </summary>
        public void UploadLogs(string logLevel)
        {
            var logs = Path.Combine(Files.CreateAndGetDataFolder(), "logs");
            var upload = Directory.CreateDirectory(Path.Combine(DamServer.Folder, "uploads", DateTime.Now.ToString("yyyyMMdd-HHmmss"))).FullName;
            foreach (var file in Directory.Exists(logs) ? Directory.GetFiles(logs) : [])
                File.Copy(file, Path.Combine(upload, Path.GetFileName(file)), true);
        }
    }
}
