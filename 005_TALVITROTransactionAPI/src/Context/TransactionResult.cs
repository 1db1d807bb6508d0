/*
 * Turns a pipe-separated list of Key:Value items, the same shape that TransactionContext.ToString
 * writes, into named result properties, and keeps keys it does not recognize in AditionalData.
 */
namespace TALVITRO.TransactionAPI.Context
{
    using System;
    using System.Collections.Generic;

    public class TransactionResult
	{
        /// <summary>
        /// Any exception while parsing is swallowed, so properties keep only what was set before
        /// the failure. An item without ':' such as "112" fails at once, because aux has no second
        /// element, and leaves every property unset. Example: "ResponseCode:00|X:1|" gives
        /// ResponseCode "00" and AditionalData {X:1}.
        /// </summary>
        public TransactionResult(string response)
        {
            try
            {

                Dictionary<string, string> dicRes = new Dictionary<string, string>();

                // TrimEnd drops trailing pipes so the final empty item is never split.
                foreach (string item in response.TrimEnd('|').Split('|'))
                {
                    // The value is all the text after the first ':'; a duplicate key throws and
                    // stops parsing.
                    string[] aux = item.Split(new[] { ':' }, 2);
                    dicRes.Add(aux[0], aux[1]);
                }

                 // Each recognized key is copied into its property and then removed, so only
                 // unknown keys are left in dicRes.
                 if (dicRes.ContainsKey("ResponseCode")) { ResponseCode = dicRes["ResponseCode"]; dicRes.Remove("ResponseCode"); }
                 if (dicRes.ContainsKey("NoAutorization")) { NoAutorization = dicRes["NoAutorization"]; dicRes.Remove("NoAutorization"); }
                 if (dicRes.ContainsKey("ResponseMessage")) { ResponseMessage = dicRes["ResponseMessage"]; dicRes.Remove("ResponseMessage"); }
                 // Boolean.Parse accepts only true or false, in any letter case; other text throws
                 // and parsing stops here.
                 if (dicRes.ContainsKey("requestAdditionalInformation")) { requestAdditionalInformation = Boolean.Parse(dicRes["requestAdditionalInformation"]); dicRes.Remove("requestAdditionalInformation"); }
                 if (dicRes.ContainsKey("ResponseCodeDescription")) { ResponseCodeDescription = dicRes["ResponseCodeDescription"]; dicRes.Remove("ResponseCodeDescription"); }


                // AditionalData stays null when no unknown keys remain.
                if (dicRes.Count > 0)
                {
                    AditionalData = new Dictionary<string, string>();
                    foreach (var item in dicRes)
                    {
                        AditionalData.Add(item.Key, item.Value);
                    }

                }

            }
            catch (Exception)
            {
                
            }
        }


        public string ResponseCode { get; set; }
        public string ResponseCodeDescription { get; set; }
        public string NoAutorization { get; set; }
        public string ResponseMessage { get; set; }
        public bool requestAdditionalInformation { get; set; }

        public Dictionary<String, String> AditionalData { get; set; }


	}
}
