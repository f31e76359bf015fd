// Stand-in for the maker's SDK (Certify.Auth.Utils): the DAM server's API, answered from the
// stand-in server's memory instead of over the network.
using System.Collections.Generic;
using System.Threading.Tasks;
using NLog;

namespace Certify.Auth.Utils
{
    public class DamServerApi
    {
        private static readonly Logger log = LogManager.GetLogger("dam-server");

        public static DamServerApi Instance { get; } = new DamServerApi();

        public record Transaction(string UniqueUserId, int Code, string Title, string Description, int Status);

        /// <summary>The transactions the server has recorded, oldest first.</summary>
        public List<Transaction> Transactions { get; } = new List<Transaction>();

        public Task AddTransaction(string uniqueUserId, int code, string title, string description = "", int status = 1, bool isDam = true)
        {
            lock (Transactions)
            {
                Transactions.Add(new Transaction(uniqueUserId, code, title, description, status));
            }
            log.Info($"AddTransaction {code} '{title}' user:'{uniqueUserId}' status:{status} {description}");
            return Task.CompletedTask;
        }
    }
}
