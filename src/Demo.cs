/*
 * Reads semicolon-separated receipt fields from Beleg_DE.txt, either in a default directory or in
 * the directory given as the first argument, then drives three HTTP calls through one shared
 * client. Main parses each field into a static field before any request is made, because the
 * request methods read those fields rather than taking parameters. The calls run in a fixed order:
 * start the transaction, finish it with the receipt amounts, then fetch it. The fetched body is
 * flattened into semicolon-separated text and written back to the same directory.
 */
using System;
using System.Text;
using System.IO;
using System.Collections.Generic;

using Fiskaly;
using Fiskaly.Client;

namespace DotnetSDKDemo {
	public class Demo {
        public static string API_KEY;
        public static string API_SECRET;
        public static FiskalyHttpClient client;
        public static string TSS_ID;
        public static string CLIENT_ID;
        public static string TX_ID;
        public static string metadata;
        public static string vat_rate;
        public static string payment_type;
        public static string amount;
        public static string path = @"C:\Dortaza";

		public static void Main(string[] args) {
            // The loop assigns args[0] on every pass, so any number of arguments leaves path set
            // to the first one; for example, {"D:\in", "x"} gives "D:\in".
            for (int i = 0; i < args.Length; i++)
            {
                path = args[0];
            }

            string csvContents = File.ReadAllText(Path.Combine(path, "Beleg_DE.txt"));
            
            //Read credentials/ids from csv
            int index = csvContents.IndexOf(";");
            API_KEY = csvContents.Substring(0, index);
            // This is the length after the separator. For "k;s;rest" (8 characters) with index 1,
            // rest is 8-1-1=6, which keeps "s;rest".
            int rest = csvContents.Length - index - 1;
            csvContents = csvContents.Substring(index + 1, rest);

            index = csvContents.IndexOf(";");
            API_SECRET = csvContents.Substring(0, index);
            rest = csvContents.Length - index - 1;
            csvContents = csvContents.Substring(index + 1, rest);

            //Create client for fiskaly connection
            client = new FiskalyHttpClient(API_KEY, API_SECRET, Environment.GetEnvironmentVariable("KASSENSICHV_URL") ?? "https://kassensichv.io/api/v1");

			//Make sure that the dotnet sdk writes any errors to a local file
			client.ConfigureClient(new ClientConfiguration
			{
				DebugLevel = DebugLevel.ERRORS_ONLY,
				DebugFile = "./fiskaly-error.log"
			});

            // The remaining fields are parsed after the client is built; the client only needs the
            // key and the secret.
            index = csvContents.IndexOf(";");
            TSS_ID = csvContents.Substring(0, index);
            rest = csvContents.Length - index - 1;
            csvContents = csvContents.Substring(index + 1, rest);

            index = csvContents.IndexOf(";");
            CLIENT_ID = csvContents.Substring(0, index);
            rest = csvContents.Length - index - 1;
            csvContents = csvContents.Substring(index + 1, rest);

            index = csvContents.IndexOf(";");
            TX_ID = csvContents.Substring(0, index);
            rest = csvContents.Length - index - 1;
            csvContents = csvContents.Substring(index + 1, rest);
        
            index = csvContents.IndexOf(";");
            vat_rate = csvContents.Substring(0, index);
            rest = csvContents.Length - index - 1;
            csvContents = csvContents.Substring(index + 1, rest);

            index = csvContents.IndexOf(";");
            payment_type = csvContents.Substring(0, index);
            rest = csvContents.Length - index - 1;
            csvContents = csvContents.Substring(index + 1, rest);

            // The last field has no trailing semicolon, so everything left is the amount, less the
            // line ending and trailing spaces.
            amount = csvContents.TrimEnd();

            //Start transaction
			try {
				// A failed start returns silently, so neither the finish nor the fetch request is
				// sent.
				StartTransaction();
			}
			catch(Fiskaly.Errors.FiskalyHttpError) {
				return;
			}

            //Finish transaction
			try {
				FinishTransaction();
			}
			catch(Fiskaly.Errors.FiskalyHttpError e) {
                // Unlike the other two failures, this one is printed, and the program waits for
                // Enter before exiting.
                System.Console.Error.WriteLine("Error occured while trying to finisch: " + e);
                System.Console.ReadLine();
                return;
            }

            //Get transaction metadata
            try
            {
                GetMetadata();
            }
            catch (Fiskaly.Errors.FiskalyHttpError)
            {
                return;
            }
        }
        public static Fiskaly.Client.Models.FiskalyHttpResponse StartTransaction()
        {
            // The same TSS_ID and TX_ID address the transaction in all three requests.
            string data = "{ \"state\": \"ACTIVE\", " +
                            "\"client_id\": \"" + CLIENT_ID + "\" }";
            byte[] binaryData = Encoding.UTF8.GetBytes(data);
            var response = client.Request("PUT", "/tss/" + TSS_ID + "/tx/" + TX_ID, binaryData, null, null);
            return response;
        }

        public static Fiskaly.Client.Models.FiskalyHttpResponse FinishTransaction()
        {
            string data =
              "{ \"schema\": {" +
                "\t\"standard_v1\": { " +
                    "\"receipt\": { " +
                        "\"receipt_type\": \"RECEIPT\", " +
                        "\"amounts_per_vat_rate\": [ " +
                            "{ " +
                                "\"vat_rate\": \"" + vat_rate + "\", " +
                                "\"amount\": \"" + amount + "\"" +
                            " } " +
                        "], " +
                        "\"amounts_per_payment_type\": [{ " +
                            "\"payment_type\": \"" + payment_type + "\", " +
                            "\"amount\": \"" + amount + "\"" +
                        " } ] " +
                    "} " +
                "} " +
              "}, " +
              "\"state\": \"FINISHED\", " +
              "\"client_id\": \"" + CLIENT_ID + "\"" +
            " }";
            byte[] binaryData = Encoding.UTF8.GetBytes(data);
            Dictionary<string, string> headers = new Dictionary<string, string> {
            {"Content-Type", "application/json"}
            };
            // The finish PUT also sends a last_revision query of 1 and a JSON Content-Type header,
            // neither of which the start PUT sends.
            Dictionary<string, object> query = new Dictionary<string, object> {
            { "last_revision", 1 }
            };
            var response = client.Request("PUT", "/tss/" + TSS_ID + "/tx/" + TX_ID, binaryData, headers, query);
            return response;
        }

        public static Fiskaly.Client.Models.FiskalyHttpResponse GetMetadata()
        {
            // Fetches the now signed transaction.
            var response = client.Request("GET", "/tss/" + TSS_ID + "/tx/" + TX_ID, null, null, null);
            // The decoded body is also kept in the static metadata field.
            metadata = Encoding.UTF8.GetString(response.Body);
            // Commas and colons become ';' and braces are removed; quotes and brackets stay. For
            // example, {"a":1,"b":2} becomes "a";1;"b";2.
            string temp = metadata.Replace(",", ";").Replace("{", "").Replace("}", "").Replace(":", ";");
            // WriteAllText overwrites any earlier KassensichV.txt in the input directory.
            File.WriteAllText(Path.Combine(path, "KassensichV.txt"), temp);
            return response;
        }
    }
}
