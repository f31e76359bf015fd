// Stand-in for the DAM server behind the maker's SDK: its state, kept in memory and seeded from
// dam-server.json beside this library, which also holds the kiosk's settings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Certify.Auth.Utils.DataModels;

namespace Certify.Auth.Utils
{
    public class DamServer
    {
        public class User
        {
            public string UniqueUserId { get; set; }
            public string Username { get; set; }
            public string UserPrincipalName { get; set; }
            public string Domain { get; set; }
            /// <summary>The password the Windows sign-in accepts.</summary>
            public string Password { get; set; }
            public bool PolicyDenied { get; set; }
            public string Card { get; set; }
            public string Pin { get; set; }
        }

        public record Enrollment(string UniqueUserId, AuthFactorType FactorType, string Identifier, int State);

        public record DockReport(string Os, int Status, string Dock, string Port, DateTime Time);

        public static string DataFile => Path.Combine(AppContext.BaseDirectory, "dam-server.json");

        /// <summary>The stand-in server's folder, where uploaded logs land.</summary>
        public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MibeRen", "DamServer");

        private static readonly JsonSerializerOptions options = new() { Converters = { new JsonStringEnumConverter() } };

        public static DamServer Instance { get; } = Load();

        public AdvConfiguration Settings { get; set; }
        public ComputerJoinType JoinType { get; set; }
        public List<User> Users { get; set; } = new();

        public List<Enrollment> Enrollments { get; } = new();
        /// <summary>Which user each lent device is mapped to, by device id.</summary>
        public Dictionary<string, string> DeviceUsers { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, DockReport> Docked { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, int> BatteryLevels { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Vault { get; } = new();

        /// <summary>The user of that name or principal name, or null.</summary>
        public User UserNamed(string name) => Users.Find(u => string.Equals(u.Username, name, StringComparison.OrdinalIgnoreCase) || string.Equals(u.UserPrincipalName, name, StringComparison.OrdinalIgnoreCase));

        private static DamServer Load()
        {
            var server = JsonSerializer.Deserialize<DamServer>(File.ReadAllText(DataFile), options);
            foreach (var user in server.Users)
            {
                if (!string.IsNullOrEmpty(user.Card))
                    server.Enrollments.Add(new Enrollment(user.UniqueUserId, AuthFactorType.CARD, user.Card, (int)Identifier_Enrollment_State.ACTIVE));
                if (!string.IsNullOrEmpty(user.Pin))
                    server.Enrollments.Add(new Enrollment(user.UniqueUserId, AuthFactorType.PIN, user.Pin, (int)Identifier_Enrollment_State.ACTIVE));
            }
            return server;
        }

        /// <summary>The settings as the data file holds them now.</summary>
        public static AdvConfiguration ReadSettings() => JsonSerializer.Deserialize<DamServer>(File.ReadAllText(DataFile), options).Settings;
    }
}
