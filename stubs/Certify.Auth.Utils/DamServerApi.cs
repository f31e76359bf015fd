// Stand-in for the maker's SDK (Certify.Auth.Utils): the DAM server's API, answered from the
// stand-in server's state (DamServer) instead of over the network. Code 1 is success, 0 failure.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Certify.Auth.Utils.DataModels;
using NLog;

namespace Certify.Auth.Utils
{
    public class DamServerApi
    {
        private static readonly Logger log = LogManager.GetLogger("dam-server");
        private static DamServer Server => DamServer.Instance;

        public static DamServerApi Instance { get; } = new DamServerApi();

        public record Transaction(string UniqueUserId, int Code, string Title, string Description, int Status);

        /// <summary>The transactions the server has recorded, oldest first.</summary>
        public List<Transaction> Transactions { get; } = new List<Transaction>();

        public string LastAssignedSN { get; set; }
        public int LastAssignedPort { get; set; }
        public string AgentLogId { get; set; }

        public class UserInfoResponse
        {
            public int Code { get; set; }
            public int Subcode { get; set; }
            public UserInfo ResponseData { get; set; }
        }

        public class UserInfo
        {
            public string UniqueUserId { get; set; }
            public string Username { get; set; }
            public string UserPrincipalName { get; set; }
            public string Domain { get; set; }
            public Dictionary<string, bool> UserAuthFactors { get; set; }
        }

        public class EnrollIdentifierResponse
        {
            public int Code { get; set; }
            public int Subcode { get; set; }
            public string Error { get; set; }
        }

        public class UserMappingResponse
        {
            public int Code { get; set; }
            public int Subcode { get; set; }
        }

        public Task AddTransaction(string uniqueUserId, int code, string title, string description = "", int status = 1, bool isDam = true)
        {
            lock (Transactions)
            {
                Transactions.Add(new Transaction(uniqueUserId, code, title, description, status));
            }
            log.Info($"AddTransaction {code} '{title}' user:'{uniqueUserId}' status:{status} {description}");
            return Task.CompletedTask;
        }

        /// <summary>
        /// The user that holds the card, or with a username, the user of that name or principal
        /// name. Subcode 109: no user holds the card; 108: no user of that name; 115: policy denies
        /// the user.
        /// </summary>
        public Task<UserInfoResponse> GetUserInfo(string card, bool isDam, string username = null)
        {
            lock (Server)
            {
                DamServer.User user;
                if (username != null)
                {
                    user = Server.UserNamed(username);
                    if (user == null)
                        return Task.FromResult(new UserInfoResponse { Code = 0, Subcode = 108 });
                }
                else
                {
                    var enrollment = Server.Enrollments.FirstOrDefault(e => e.FactorType == AuthFactorType.CARD && e.Identifier == card);
                    if (enrollment == null)
                        return Task.FromResult(new UserInfoResponse { Code = 0, Subcode = 109 });
                    user = Server.Users.First(u => u.UniqueUserId == enrollment.UniqueUserId);
                }
                if (user.PolicyDenied)
                    return Task.FromResult(new UserInfoResponse { Code = 0, Subcode = 115 });

                var factors = Server.Enrollments.Where(e => e.UniqueUserId == user.UniqueUserId).Select(e => e.FactorType).ToList();
                return Task.FromResult(new UserInfoResponse
                {
                    Code = 1,
                    ResponseData = new UserInfo
                    {
                        UniqueUserId = user.UniqueUserId,
                        Username = user.Username,
                        UserPrincipalName = user.UserPrincipalName,
                        Domain = user.Domain,
                        UserAuthFactors = new Dictionary<string, bool> { ["card"] = factors.Contains(AuthFactorType.CARD), ["pin"] = factors.Contains(AuthFactorType.PIN) }
                    }
                });
            }
        }

        /// <summary>
        /// Sets a user's PIN, or enrolls a card. A card that another user holds, or a second card
        /// for this user, is refused with an ALREADY_ENROLLED subcode, unless the call's state is
        /// not ACTIVE: then the card replaces what it conflicts with.
        /// </summary>
        public Task<EnrollIdentifierResponse> EnrollIdentifier(string uniqueUserId, string identifier, int factorType, int state, bool isDam)
        {
            lock (Server)
            {
                if (!Server.Users.Any(u => u.UniqueUserId == uniqueUserId))
                    return Task.FromResult(new EnrollIdentifierResponse { Code = 0, Subcode = 108, Error = "User not found." });
                if (string.IsNullOrEmpty(identifier) || !Enum.IsDefined(typeof(AuthFactorType), factorType))
                    return Task.FromResult(new EnrollIdentifierResponse { Code = 0, Error = "Invalid identifier." });

                var type = (AuthFactorType)factorType;
                var conflicts = Server.Enrollments.Where(e => e.FactorType == type
                    && (type == AuthFactorType.PIN ? e.UniqueUserId == uniqueUserId : (e.Identifier == identifier) != (e.UniqueUserId == uniqueUserId))).ToList();
                if (type == AuthFactorType.CARD && conflicts.Count > 0 && state == (int)Identifier_Enrollment_State.ACTIVE)
                {
                    var pending = conflicts.Any(e => e.State != (int)Identifier_Enrollment_State.ACTIVE);
                    return Task.FromResult(new EnrollIdentifierResponse
                    {
                        Code = 0,
                        Subcode = (int)(pending ? Error_Subcodes.IDENTIFIER_ALREADY_ENROLLED_PENDING : Error_Subcodes.IDENTIFIER_ALREADY_ENROLLED),
                        Error = "The identifier is already enrolled."
                    });
                }
                Server.Enrollments.RemoveAll(e => conflicts.Contains(e) || (e.UniqueUserId == uniqueUserId && e.FactorType == type && e.Identifier == identifier));
                Server.Enrollments.Add(new DamServer.Enrollment(uniqueUserId, type, identifier, state));
                log.Info($"EnrollIdentifier {type} for {uniqueUserId}, state {state}");
                return Task.FromResult(new EnrollIdentifierResponse { Code = 1 });
            }
        }

        /// <summary>
        /// Maps a device to the user it is lent to, or releases it. Subcode 108: no such user;
        /// 151: no device id, or a release of a device not lent; 152: already mapped to this user.
        /// </summary>
        public Task<HttpResponseMessage> DeviceUserMapping(string uniqueUserId, string deviceId, string os, int operation)
        {
            UserMappingResponse result;
            lock (Server)
            {
                Server.DeviceUsers.TryGetValue(deviceId ?? "", out var mappedUser);
                if (string.IsNullOrEmpty(deviceId))
                    result = new UserMappingResponse { Code = 0, Subcode = 151 };
                else if (operation == (int)DeviceOperation.Deregister)
                    result = Server.DeviceUsers.Remove(deviceId) ? new UserMappingResponse { Code = 1 } : new UserMappingResponse { Code = 0, Subcode = 151 };
                else if (!Server.Users.Any(u => u.UniqueUserId == uniqueUserId))
                    result = new UserMappingResponse { Code = 0, Subcode = 108 };
                else if (mappedUser == uniqueUserId)
                    result = new UserMappingResponse { Code = 0, Subcode = 152 };
                else
                {
                    Server.DeviceUsers[deviceId] = uniqueUserId;
                    result = new UserMappingResponse { Code = 1 };
                }
            }
            log.Info($"DeviceUserMapping {(DeviceOperation)operation} {deviceId} ({os}) user:'{uniqueUserId}': code {result.Code}, subcode {result.Subcode}");
            return Task.FromResult(new HttpResponseMessage(result.Code == 1 ? HttpStatusCode.OK : HttpStatusCode.BadRequest)
            {
                Content = new StringContent(JsonSerializer.Serialize(result))
            });
        }

        /// <summary>
        /// Records the dock slot a device was reported at; a device back in a dock is lent to no one.
        /// </summary>
        public Task DeviceMapping(string serialNumber, string os, int status, string dockLocation, string port, bool isDam)
        {
            lock (Server)
            {
                Server.Docked[serialNumber] = new DamServer.DockReport(os, status, dockLocation, port, DateTime.Now);
                Server.DeviceUsers.Remove(serialNumber);
            }
            log.Info($"DeviceMapping {serialNumber} ({os}) status {status} at {dockLocation} port {port}");
            return Task.CompletedTask;
        }

        public Task UpdateBattery(List<UpdateBatteryInfo> batteries, bool isDam)
        {
            lock (Server)
            {
                foreach (var battery in batteries)
                    Server.BatteryLevels[battery.Udid] = battery.BatteryPercentage;
            }
            log.Info($"UpdateBattery {string.Join(", ", batteries.Select(b => $"{b.Udid}: {b.BatteryPercentage}%"))}");
            return Task.CompletedTask;
        }
    }
}
