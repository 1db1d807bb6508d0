/*
 * Builds a transaction from Name:Value command-line arguments, sends it through the TALVITRO API
 * Processor to the agent named in the app config, and prints the result fields. Log messages go to
 * standard error, so standard output holds only the result.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using TALVITRO.TransactionAPI;
using TALVITRO.TransactionAPI.Context;
using TALVITRO.TransactionAPI.Helpers;

namespace TransactionApiExample
{
    /// <summary>
    /// The till's side: sends one transaction to the agent and prints its result.
    /// Usage: TransactionApiExample.exe ProccesCode:650000 Reference:123 NoTicket:5 Amount:12.50 Servicio:LUZ
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            var context = new TransactionContext { PrivateData = new Dictionary<string, string>() };
            foreach (string arg in args)
            {
                // Splits on the first colon only, so a value may itself contain colons. An
                // argument with no colon leaves pair with one element, and pair[1] throws.
                string[] pair = arg.Split(new[] { ':' }, 2);
                switch (pair[0])
                {
                    case "ProccesCode": context.ProccesCode = pair[1]; break;
                    case "Reference": context.Reference = pair[1]; break;
                    case "NoTicket": context.NoTicket = int.Parse(pair[1]); break;
                    // Invariant culture: the amount is written with a dot, as 12.50, whatever the
                    // machine's culture.
                    case "Amount": context.Amount = decimal.Parse(pair[1], CultureInfo.InvariantCulture); break;
                    // Any other name, such as Servicio, goes into PrivateData; Add throws if the
                    // same name is given twice.
                    default: context.PrivateData.Add(pair[0], pair[1]); break;
                }
            }

            var settings = new ConfigurationApiSettings
            {
                IPAddress = ConfigurationManager.AppSettings["IPAddress"],
                TcpPort = int.Parse(ConfigurationManager.AppSettings["TcpPort"]),
                ConnectionTimeOut = int.Parse(ConfigurationManager.AppSettings["ConnectionTimeOut"])
            };
            TransactionResult result = new Processor(settings, new ConsoleLog()).ProcessTransaction(context);

            Console.WriteLine("ResponseCode: {0}", result.ResponseCode);
            Console.WriteLine("NoAutorization: {0}", result.NoAutorization);
            Console.WriteLine("ResponseMessage: {0}", result.ResponseMessage);
            Console.WriteLine("ResponseCodeDescription: {0}", result.ResponseCodeDescription);
            // AditionalData may be null, so it is printed only when present.
            if (result.AditionalData != null)
                foreach (var item in result.AditionalData)
                    Console.WriteLine("{0}: {1}", item.Key, item.Value);
        }

        private class ConsoleLog : ILog
        {
            public void LogInfo(string pString) { Console.Error.WriteLine(pString); }
            public void LogError(string pString) { Console.Error.WriteLine(pString); }
            public void LogWarning(string pString) { Console.Error.WriteLine(pString); }
        }
    }
}
