/*
 * Holds one session's settings and host hooks: the DebitAID, DualAID and RIDBrand lookups, the
 * stats and transaction URLs, proxy choice, status, reply and IIAS callbacks, plus the
 * TransactionConfiguration and TransactionRequest that State's constructor reads to build its
 * requests and flags.
 */
using RaldaRio;
using NorlaZa;
using System;
using System.Collections.Generic;
using System.Net;

namespace TalroRia
{
    public class Context
    {
        public List<string> DebitAID;
        public List<string> DualAID;
        public Dictionary<string, string> RIDBrand;

        public bool IsDebug { get; set; }

        public string StatsURL { get; set; }

        public string TransURL { get; set; }

        public bool UsePreconfiguredProxy { get; set; }

        public IWebProxy WebProxy { get; set; }

        public Action<string> StatusCallback { get; set; }

        public Action<DeviceTransactionReply> ReplyCallback { get; set; }

        /// <summary>
        /// State turns DoIIAS on when this or IIASBINLookupCallback is non-null.
        /// </summary>
        public Func<string, Dictionary<string, string>> IIASCallback { get; set; }

        public Func<Dictionary<string, string>> IIASBINLookupCallback { get; set; }

        public InternalDeviceTransactionConfig TransactionConfiguration { get; set; }

        public DeviceTransactionRequest TransactionRequest { get; set; }
    }
}
