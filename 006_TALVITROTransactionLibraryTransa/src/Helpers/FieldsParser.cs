using System;
using System.Collections.Generic;
using TALVITRO.CommonLibrary.Context;
using TALVITRO.CommonLibrary.Helpers;

namespace TALVITRO.TransactionLibrary.Helpers
{
    /// <summary>
    /// Reads the NAME=VALUE entries of the hosts' private fields into the result.
    /// </summary>
    public static class FieldsParser
    {
        /// <summary>
        /// Field 62 of the acquirer: every entry goes into Tags; KCV and DATA are the initial PIN
        /// encryption key's check value and key, in hex.
        /// </summary>
        public static TransactionResult Field62ADQ(TransactionResult pTransactionResult, string[] pEntries)
        {
            AddEntries(pTransactionResult.Tags, pEntries);
            if (pTransactionResult.Tags.ContainsKey("KCV"))
                pTransactionResult.KCVInitialPINEncryptionKey = pTransactionResult.Tags["KCV"].Ascii2Hex();
            if (pTransactionResult.Tags.ContainsKey("DATA"))
                pTransactionResult.InitialPINEncryptionKey = pTransactionResult.Tags["DATA"].Ascii2Hex();
            return pTransactionResult;
        }

        /// <summary>
        /// Field 56 of the acquirer, the original data elements, already in OriginalDataElemet.
        /// </summary>
        public static TransactionResult Field56ADQ(TransactionResult pTransactionResult)
        {
            AddEntries(pTransactionResult.Tags, pTransactionResult.OriginalDataElemet.Split('|'));
            return pTransactionResult;
        }

        /// <summary>
        /// Field 110 of the TALVITRO host: receipt lines for the ticket.
        /// </summary>
        public static TransactionResult Field110TALVITRO(TransactionResult pTransactionResult, string[] pEntries)
        {
            AddEntries(pTransactionResult.Ticket, pEntries);
            return pTransactionResult;
        }

        /// <summary>
        /// Entries without '=' are skipped; a repeated name keeps the last value.
        /// </summary>
        private static void AddEntries(Dictionary<string, string> pTarget, string[] pEntries)
        {
            foreach (string entry in pEntries)
            {
                int separator = entry.IndexOf('=');
                if (separator > 0)
                    pTarget[entry.Substring(0, separator)] = entry.Substring(separator + 1);
            }
        }
    }
}
