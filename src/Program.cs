/*
 * Checks a token given on the command line against a remote HTTP endpoint and reports the result
 * through both the exit code and a one-character output file. Main reads the arguments and calls
 * ValidateToken. On success it saves the token under the ProgramData folder and then writes "1";
 * on failure it writes "0". ValidateToken sends the token in a request header. It treats a body
 * containing a success status as valid and a 401 or 403 reply as invalid, and lets other errors
 * propagate to Main, which prints them and returns 1.
 */
using System;
using System.Net;
using System.IO;

namespace RaldeRex.TokenValidator
{
    class Program
    {
        static int Main(string[] args)
        {
            try
            {
                // Both the token and the output path are required; with fewer arguments nothing is
                // written and the exit code is 1.
                if (args.Length < 2)
                {
                    Console.WriteLine("Usage: TokenValidator.exe <token> <output-file>");
                    return 1;
                }

                string token = args[0];
                string outputFile = args[1];

                Console.WriteLine("Validating token against RaldeRex API...");

                // Errors other than 401 or 403 surface here as exceptions and reach the outer
                // catch, which leaves the output file unwritten, so callers should check the exit
                // code too.
                bool isValid = ValidateToken(token);

                if (isValid)
                {
                    Console.WriteLine("Token validation successful!");

                    // Falls back to a fixed folder when PROGRAMDATA is unset.
                    string programData = System.Environment.GetEnvironmentVariable("PROGRAMDATA") ?? "C:\\ProgramData";
                    string tempDir = Path.Combine(programData, "ralderex-agent");
                    string tempTokenFile = Path.Combine(tempDir, "token.tmp");
                    
                    // Create directory if it doesn't exist
                    if (!Directory.Exists(tempDir))
                    {
                        Directory.CreateDirectory(tempDir);
                    }
                    
                    // Save token to temporary file
                    File.WriteAllText(tempTokenFile, token);
                    Console.WriteLine("Token saved to: " + tempTokenFile);

                    // Written only after the token file is saved, so if saving throws, the catch
                    // returns 1 and no "1" appears.
                    File.WriteAllText(outputFile, "1");

                    return 0; // Success
                }
                else
                {
                    Console.WriteLine("Token validation failed!");
                    File.WriteAllText(outputFile, "0");
                    return 1; // Failure
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                Console.WriteLine("Stack trace: " + ex.StackTrace);
                return 1;
            }
        }

        static bool ValidateToken(string token)
        {
            try
            {
                // The base comes from DNS_AGENT_API_URL when it is set, and "/clients/info" is
                // appended as-is, so a base ending in "/" yields a double slash.
                string apiUrl = System.Environment.GetEnvironmentVariable("DNS_AGENT_API_URL") ?? "https://app.dns-agent-service.example/api/api";
                string url = apiUrl + "/clients/info";
                
                Console.WriteLine("API Endpoint: " + url);

                using (WebClient client = new WebClient())
                {
                    client.Headers.Add("X-API-Token", token);
                    client.Headers.Add("User-Agent", "RaldeRex-Installer/1.0");

                    try
                    {
                        // DownloadString throws WebException on non-success HTTP status codes, so
                        // the lines below see a 2xx body only; validity is a plain text search for
                        // a success status, with or without a space after the colon, not a JSON
                        // parse.
                        string response = client.DownloadString(url);

                        // Math.Min keeps Substring in range for bodies shorter than 200
                        // characters.
                        Console.WriteLine("API Response (first 200 chars): " + response.Substring(0, Math.Min(200, response.Length)));

                        // Check if API returned success
                        if (response.Contains("\"status\":\"success\"") || response.Contains("\"status\": \"success\""))
                        {
                            Console.WriteLine("API returned success status");
                            return true;
                        }
                        else
                        {
                            Console.WriteLine("API did not return success status");
                            return false;
                        }
                    }
                    catch (WebException webEx)
                    {
                        // Response is null when no HTTP reply arrived, for example on a connection
                        // failure, and such errors are rethrown.
                        if (webEx.Response != null)
                        {
                            HttpWebResponse httpResponse = (HttpWebResponse)webEx.Response;
                            Console.WriteLine($"HTTP Status Code: {(int)httpResponse.StatusCode}");
                            
                            // Unauthorized and Forbidden mean the token is invalid
                            if (httpResponse.StatusCode == HttpStatusCode.Unauthorized || httpResponse.StatusCode == HttpStatusCode.Forbidden)
                            {
                                Console.WriteLine("Token is invalid (Unauthorized/Forbidden)");
                                return false;
                            }
                        }
                        
                        // Re-throw if it's not a validation error
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error validating token: " + ex.Message);
                // Logs, then rethrows so Main's handler reports the error and returns 1.
                throw;
            }
        }
    }
}
