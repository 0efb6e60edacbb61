/*
 * Uploads trace log files that match a file pattern in one folder to an HTTP logger service, using
 * a token stored in the registry. The constructor settles the retry interval, the service base
 * address and the agent version and computer SID once, so every upload from one instance sends the
 * same values. NotifyNewFileForUpload walks the matching files oldest first and hands each one to
 * UploadFile. UploadFile rereads the token before every attempt, tries up to three times, and
 * deletes the file only on a 201 reply. Repeated authorization failures, or a final non-HTTP
 * failure, blank the stored token, and IsAuthorized and later uploads then treat it as no token.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Xaxd.CdfCapture.ADSupport;
using Microsoft.Win32;

namespace Obrotro.Xaxd.CdfCapture.LoggerService.Client
{
    public sealed class LoggerServiceClient
    {
        const string LoggerServiceBaseUriKey = "EtlSession.LoggerServiceBaseUri";
        const string LoggerServiceRetryIntervalKey = "EtlSession.LoggerServiceRetryInterval";
        const string LoggerServiceTokenValueName = "LoggerServiceToken";
        readonly TraceModule Log;

        readonly string _loggerServiceUri;
        readonly int _retryInterval;
        readonly VdaInformation _vdaInformation;
        const int DefaultRetryInterval = 10000;
        const int DefaultNumberOfTries = 3;
        const string DefaultBaseUri = "https://loggerservice.apps.example";

        public string FileSpec { get; }
        public string LogFilePath { get; }

        public LoggerServiceClient(string logFilePath, string fileSpec, TraceModule logger)
        {
            LogFilePath = logFilePath;
            FileSpec = fileSpec;
            Log = logger;
            Log.TraceInformation(" logFilePath : {0}", logFilePath);
            Log.TraceInformation(" fileSpec : {0}", fileSpec);
            // The result is passed to Thread.Sleep, so it is in milliseconds; a missing or
            // non-integer setting falls back to 10000.
            if (!int.TryParse(ConfigurationManager.AppSettings[LoggerServiceRetryIntervalKey], out _retryInterval))
            {
                _retryInterval = DefaultRetryInterval;
            }

            var configBaseUri = ConfigurationManager.AppSettings[LoggerServiceBaseUriKey] ?? DefaultBaseUri;
            // The registry value overrides the app setting only when it exists and is a string;
            // any other value type falls through the as-cast to the configured or default address.
            var registryBaseUri = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\CdfCaptureService", "loggerServiceUri", null);

            _loggerServiceUri = (registryBaseUri as string) ?? configBaseUri;

            // Read once here, so the version and SID sent with every upload stay fixed for this
            // instance's lifetime.
            _vdaInformation = RetrieveVdaInformation();
        }

        /// <summary>
        /// Returns null when the key or value is missing or not a string; after
        /// RemoveLogServiceToken it returns an empty string, which callers treat the same as
        /// missing through IsNullOrEmpty.
        /// </summary>
        public static string ReadToken()
        {
            return Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\CdfCaptureService\Vda", LoggerServiceTokenValueName, null) as string;
        }

        /// <summary>
        /// Returns the literal token LOCAL without any network call, the validation reply body on
        /// 200, and null otherwise; only 401 and 403 clear the stored token, so other failures such
        /// as 500 leave it in place for a later check.
        /// </summary>
        public string IsAuthorized()
        {
            var staToken = ReadToken();
            if (!string.IsNullOrEmpty(staToken))
            {
                if (staToken == "LOCAL")
                {
                    return staToken;
                }

                var validationResult = ValidateToken(staToken);
                if (validationResult.StatusCode == HttpStatusCode.OK)
                {
                    return validationResult.Content.ReadAsStringAsync().Result;
                }

                if (validationResult.StatusCode == HttpStatusCode.Unauthorized ||
                    validationResult.StatusCode == HttpStatusCode.Forbidden)
                {
                    RemoveLogServiceToken();
                }
            }

            Log.TraceError("Not able to authorize the token");
            return null;
        }

        /// <summary>
        /// Returns false only when UploadFile gives up, which stops the loop and leaves newer files
        /// for a later call; an empty folder counts as success.
        /// </summary>
        public bool NotifyNewFileForUpload()
        {
            var deltaLogFiles = GetLogFiles();
            if (!deltaLogFiles.Any())
            {
                Log.TraceWarning("No files found"); // Also downgraded to "warning" since this is annoyingly noisy in the logs and is correct in several situations.
                return true;
            }

            foreach (var fileInfo in deltaLogFiles)
            {
                try
                {
                    // An exception here, such as the missing-token InvalidOperationException, is
                    // logged and the loop moves on to the next file instead of stopping.
                    if (!UploadFile(fileInfo))
                    {
                        return false; // Give up on uploading any more files.
                    }
                }
                catch (Exception ex)
                {
                    Log.TraceError("UploadFile failed (will re-attempt later). Error: {0}", ex);
                }
            }
            return true;
        }

        private bool UploadFile(FileInfo fileInfo)
        {
            // The loop ends by break on success or on a final non-401 HTTP failure, both returning
            // true, or returns false on a final 401 or a final exception.
            int currentTry = 1;

            while (true)
            {
                // Read on every attempt so a token cleared between attempts is noticed; a missing
                // or empty token throws out of the retry loop at once.
                var staToken = ReadToken();
                if (string.IsNullOrEmpty(staToken))
                {
                    throw new InvalidOperationException("Token not found.");
                }

                try
                {
                    using (var response = UploadLogFile(staToken, _vdaInformation, fileInfo.FullName))
                    {
                        // On a 201 reply ValidateResponse deletes the file.
                        if (ValidateResponse(response, fileInfo.FullName))
                        {
                            Log.TraceInformation("Attempt {0} of {1} to upload '{2}' succeeded", currentTry, DefaultNumberOfTries, fileInfo.FullName);
                            break;
                        }

                        // Handle authentication failure
                        if (response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            // On the third 401 the token is blanked and false stops the whole
                            // batch; earlier 401s fall through to the sleep and retry.
                            if (currentTry == DefaultNumberOfTries)
                            {
                                Log.TraceInformation("Log uploading is now OFF");
                                RemoveLogServiceToken();
                                return false;
                            }

                            Log.TraceInformation("Log uploading is unauthorized. (attempt {0} of {1})", currentTry, DefaultNumberOfTries);
                        }
                        else
                        {
                            var message = string.Format("Attempt {0} of {1} to upload '{2}' failed. StatusCode={3}, ReasonPhrase={4}",
                                currentTry, DefaultNumberOfTries, fileInfo.FullName, response.StatusCode, response.ReasonPhrase);
                            // A non-201, non-401 reply on the last attempt breaks out and returns
                            // true, so the file stays on disk and the next file is still tried.
                            if (currentTry < DefaultNumberOfTries)
                            {
                                Log.TraceWarning(message); // Not an error, since we re-attempt later.
                            }
                            else
                            {
                                Log.TraceWarning(message); // Last attempt failed to upload, so don't retry later.
                                                           // Downgraded to "warning" since this is annoyingly noisy in the logs and is correct in several situations.
                                break;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    var message = string.Format("Attempt {0} of {1} to upload '{2}' failed. Error={3}", currentTry, DefaultNumberOfTries, fileInfo.FullName, e.Message);
                    if (currentTry < DefaultNumberOfTries)
                    {
                        Log.TraceWarning(message); // Not an error, since we re-attempt later.
                    }
                    else
                    {
                        Log.TraceWarning(message); // Last attempt failed to upload, through a non-HTTP failure, so don't retry later.
                        // Unlike the HTTP-failure path, a third exception also blanks the token,
                        // so later uploads and IsAuthorized see no token until one is stored
                        // again.
                        RemoveLogServiceToken();
                        return false;
                    }
                }

                // Reached after every failed attempt that did not exit, including a 401, so with
                // the default 10000 ms and three tries a file waits at most twice, about 20
                // seconds.
                Thread.Sleep(_retryInterval);
                currentTry++;
            }

            return true;
        }

        private static void RemoveLogServiceToken()
        {
            // Writes an empty string rather than deleting the value.
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\CdfCaptureService\Vda", LoggerServiceTokenValueName, string.Empty);
        }

        private static bool ValidateResponse(HttpResponseMessage response, string logFileName)
        {
            // Only 201 Created counts as success; a 200 reply leaves the file in place and is
            // retried like any other failure.
            if (response.StatusCode == HttpStatusCode.Created)
            {
                RemoveTraceFile(logFileName);
                return true;
            }

            return false;
        }

        private static void RemoveTraceFile(string logFileName)
        {
            File.Delete(logFileName);
        }

        VdaInformation RetrieveVdaInformation()
        {
            return new VdaInformation(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\Versions\Obrotro Virtual Desktop Agent", "Obrotro Virtual Desktop Agent - x64", null) as string, Log);
        }

        IEnumerable<FileInfo> GetLogFiles()
        {
            var logDirInfo = new DirectoryInfo(LogFilePath);
            // Matching files come back oldest write time first, so uploads follow the order the
            // logs were written; a missing folder makes GetFiles throw, and NotifyNewFileForUpload
            // does not catch that.
            return logDirInfo.GetFiles(FileSpec).Length == 0 ? Array.Empty<FileInfo>() :
                logDirInfo.GetFiles(FileSpec).OrderBy(f => f.LastWriteTime);
        }

        HttpResponseMessage ValidateToken(string staToken)
        {
            using (var httpClient = new HttpClient())
            {
                // TryAddWithoutValidation lets the raw token go out as the whole Authorization
                // value with no scheme prefix.
                httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", staToken);
                using (HttpContent content = new MultipartContent())
                {
                    // The request carries no body parts; only its content type is set, to JSON.
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    return httpClient.PostAsync(new Uri(_loggerServiceUri + @"/api/token/validate"), content).GetAwaiter().GetResult();
                }
            }
        }

        HttpResponseMessage UploadLogFile(string staToken, VdaInformation vdaInformation, string loggerFilePath)
        {
            using (var httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", staToken);
                using (var form = new MultipartFormDataContent())
                {
                    // The file stream is owned by the form, so disposing the form closes it before
                    // a 201 reply deletes the file.
                    var contentFile = new StreamContent(File.OpenRead(loggerFilePath));
                    contentFile.Headers.Add("Content-Disposition", "form-data; name=\"logfile\"; filename=\"" + Path.GetFileName(loggerFilePath) + "\"");
                    // The form holds three parts: the file stream, the agent version and the
                    // computer SID, and either of the last two may be an empty string.
                    form.Add(contentFile, "File", Path.GetFileName(loggerFilePath));
                    form.Add(new StringContent(vdaInformation.VdaVersion), "vdaVersion");
                    Log.TraceInformation("vdaInformation vdaVersion : {0}", vdaInformation.VdaVersion);
                    form.Add(new StringContent(vdaInformation.VdaSid), "vdaSid");
                    Log.TraceInformation("vdaInformation vdaSid : {0}", vdaInformation.VdaSid);
                    Log.TraceInformation("URI: {0}/api/logs/upload, VdaSid {1}", _loggerServiceUri, vdaInformation.VdaSid);
                    // Blocks the calling thread until the whole file has been sent and the status
                    // code is back.
                    var response = httpClient.PostAsync(new Uri(_loggerServiceUri + @"/api/logs/upload"), form).GetAwaiter().GetResult();
                    Log.TraceInformation("Response : {0}", response.StatusCode);
                    form.Dispose();
                    return response;
                }
            }
        }
    }
}
