/*
 * Decides whether the add-in may run by identifying the machine and checking with a licensing
 * server. AuthorizationResult is the entry point: it bumps a persisted call counter, then either
 * posts usage statistics in subscription mode or registers or rechecks the machine. It stores the
 * returned status, user id and remaining-time text in Settings.Default. The machine id is the
 * SMBIOS System Information UUID, read through GetSystemFirmwareTable and parsed one structure at
 * a time. send performs every form POST, and oplata is the expiry prompt that chooses between
 * purchase and subscription mode.
 */
namespace Entitl
{
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Net;
    using System.Runtime.InteropServices;
    using System.Text;
    using Autodesk.Revit.UI;
    using Newtonsoft.Json;
    using Zalvovik.Core.Installation;
    using tn;

    public class Authorization
    {
        /// <summary>
        /// Provider signature passed to GetSystemFirmwareTable to request the raw SMBIOS table;
        /// table id 0 is always used with it.
        /// </summary>
        private const uint RawSmbiosTableProvider = 0x52534D42;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint GetSystemFirmwareTable(uint firmwareTableProviderSignature, uint firmwareTableId, IntPtr firmwareTableBuffer, uint bufferSize);

        /// <summary>
        /// Returns the SMBIOS UUID or throws InvalidOperationException; there is no fallback
        /// identifier, so callers fail outright on machines whose firmware reports none.
        /// </summary>
        private static string GetMachineIdentifier()
        {
			var machineUuid = TryReadComputerSystemProductUuid();
			if (!string.IsNullOrWhiteSpace(machineUuid))
				return machineUuid;

			throw new InvalidOperationException(
				"Не удалось получить UUID компьютера из SMBIOS. Авторизация не может быть выполнена без совместимого идентификатора машины.");
        }

        /// <summary>
        /// Uses the usual two-call pattern: the first call, with a null buffer and size 0, returns
        /// the needed size, and the second fills an unmanaged buffer of that size. Any failure,
        /// including an exception, yields null, and the finally block frees the buffer on every
        /// path.
        /// </summary>
        private static string TryReadComputerSystemProductUuid()
        {
            IntPtr buffer = IntPtr.Zero;

            try
            {
                uint tableSize = GetSystemFirmwareTable(RawSmbiosTableProvider, 0, IntPtr.Zero, 0);
                if (tableSize == 0)
                    return null;

                buffer = Marshal.AllocHGlobal((int)tableSize);
                uint bytesRead = GetSystemFirmwareTable(RawSmbiosTableProvider, 0, buffer, tableSize);
                if (bytesRead == 0)
                    return null;

                // Only the bytesRead actually written are copied into managed memory for parsing.
                byte[] rawSmbiosData = new byte[(int)bytesRead];
                Marshal.Copy(buffer, rawSmbiosData, 0, rawSmbiosData.Length);
                return TryExtractSystemProductUuid(rawSmbiosData);
            }
            catch
            {
                return null;
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                    Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Walks the SMBIOS structures after the 8-byte raw header, whose bytes 4–7 hold the table
        /// length. Each structure starts with type and length bytes, its formatted area is length
        /// bytes long, and a string set ending in two zero bytes follows it. Type 1 carries the
        /// UUID at offset 8, and type 127 marks the end. Bad lengths or a missing terminator return
        /// null instead of reading past the data.
        /// </summary>
        private static string TryExtractSystemProductUuid(byte[] rawSmbiosData)
        {
            if (rawSmbiosData == null || rawSmbiosData.Length < 8)
                return null;

            int tableLength = BitConverter.ToInt32(rawSmbiosData, 4);
            int tableOffset = 8;
            // Clamped so a header claiming more data than was returned can't drive reads past the
            // array.
            int tableEnd = Math.Min(rawSmbiosData.Length, tableOffset + tableLength);

            int structureOffset = tableOffset;
            while (structureOffset + 4 <= tableEnd)
            {
                byte structureType = rawSmbiosData[structureOffset];
                byte structureLength = rawSmbiosData[structureOffset + 1];

                // A structure shorter than its own 4-byte header, or one running past the table
                // end, stops the walk.
                if (structureLength < 4 || structureOffset + structureLength > tableEnd)
                    return null;

                if (structureType == 0x01)
                {
                    // The UUID spans bytes 8–23, so a type-1 structure shorter than 24 bytes has
                    // none.
                    if (structureLength < 24)
                        return null;

                    byte[] uuidBytes = new byte[16];
                    Array.Copy(rawSmbiosData, structureOffset + 8, uuidBytes, 0, 16);
                    return FormatSmbiosUuid(uuidBytes);
                }

                if (structureType == 0x7F)
                    return null;

                // Skips the formatted area and then the string set to reach the next header. For
                // example, a structure at 8 with length 24 has its strings from 32; if the double
                // zero sits at 40–41, the next structure starts at 42.
                structureOffset = FindNextSmbiosStructureOffset(rawSmbiosData, structureOffset + structureLength, tableEnd);
                if (structureOffset < 0)
                    return null;
            }

            return null;
        }

        /// <summary>
        /// Returns the index just past the first pair of consecutive zero bytes at or after
        /// stringAreaOffset, or -1 if none lies before tableEnd. A structure with no strings still
        /// ends in two zeros, which this finds immediately.
        /// </summary>
        private static int FindNextSmbiosStructureOffset(byte[] rawSmbiosData, int stringAreaOffset, int tableEnd)
        {
            for (int position = stringAreaOffset; position + 1 < tableEnd; position++)
            {
                if (rawSmbiosData[position] == 0 && rawSmbiosData[position + 1] == 0)
                    return position + 2;
            }

            return -1;
        }

        private static string FormatSmbiosUuid(byte[] uuidBytes)
        {
            // UUIDs made only of 00 bytes or only of FF bytes are rejected with null.
            bool allZero = System.Linq.Enumerable.All(uuidBytes, value => value == 0x00);
            bool allFf = System.Linq.Enumerable.All(uuidBytes, value => value == 0xFF);
            if (allZero || allFf)
                return null;

            // Guid(byte[]) reads the first three fields little-endian, so bytes 00 11 22 33 44 55
            // 66 77 88 99… format as 33221100-5544-7766-8899-…, and the result is then uppercased.
            Guid uuid = new Guid(uuidBytes);
            return uuid.ToString().ToUpperInvariant();
        }

        /// <summary>
        /// Shape of the server's JSON reply: userid and lasted_time are stored in settings, and
        /// status selects the branch in AuthorizationResult.
        /// </summary>
        public class Answer
        {
            public int userid { get; set; }
            public int lasted_time { get; set; }
            public string status { get; set; }
        }

        /// <summary>
        /// Returns true when the add-in may proceed. next_check is incremented and saved on every
        /// call and controls how often the server is contacted. regstatus "no" always contacts the
        /// server, "registered" does so only when the counter exceeds 10 or no user id is stored,
        /// "expired" always does, and any other value returns true without a request. Connection or
        /// parse failures show a warning and return false. An exception from GetMachineIdentifier
        /// is not caught here.
        /// </summary>
        public static bool AuthorizationResult(UIApplication uiapp)
        {
            Zalvovik.Settings.Default.next_check = Zalvovik.Settings.Default.next_check + 1;
            Zalvovik.Settings.Default.Save();
            // In subscription mode the first ten calls pass without network access; after that
            // every call posts the TNStatistics counters. Success means only that the POST
            // completed, because the reply body is not examined, and the counter is not reset in
            // this branch.
            if (Zalvovik.Settings.Default.tnMode)
            {
                if (Zalvovik.Settings.Default.next_check <= 10) return true;
                string guid = GetMachineIdentifier();
                string url = "http://orbis.example/tn/statistics.php";
                // The counter values are appended as their ToString text without escaping.
                string par = "guid=" + guid + "&sootvetstvie=" + Zalvovik.Core.TNStatistics.Default.sootvetstvie + "&refresh=" + Zalvovik.Core.TNStatistics.Default.refresh + "&drafting=" + Zalvovik.Core.TNStatistics.Default.drafting + "&porozhki=" + Zalvovik.Core.TNStatistics.Default.porozhki + "&roof_drafting=" + Zalvovik.Core.TNStatistics.Default.roof_drafting + "&CeilingCreate=" + Zalvovik.Core.TNStatistics.Default.CeilingCreate + "&CeilingRebuild=" + Zalvovik.Core.TNStatistics.Default.CeilingRebuild;
                try { var outputResult = send(url, par); }
                catch (Exception ex)
                {
                    TaskDialog.Show("Предупреждение-1", $"""
                                                         Что-то пошло не так с соединением с сервером.{Environment.NewLine}{ex.Message}
                                                         """);
                    return false;
                }

                return true;
            }

            // The machine id is resolved before the switch, so it is required even on paths that
            // end up making no request.
            var guid2 = GetMachineIdentifier();
            var url2 = "http://orbis.example/lg/register.php";
            var par2 = BuildAuthorizationPostData(guid2);
            var outputStr = "";
            Answer ground;
            switch (Zalvovik.Settings.Default.regstatus)
            {
                // First-run registration. "Added" and "Finded" both mark the copy registered and
                // store the user id and remaining time; "Added" also shows a confirmation.
                // "Expired" stores that state and shows the payment prompt. Any other status
                // breaks out to return true with regstatus still "no", so the next call registers
                // again.
                case "no":
                    {
                        try { outputStr = send(url2, par2); }
                        catch (Exception ex)
                        {
                            TaskDialog.Show("Предупреждение-1", $"""
                                                                 Что-то пошло не так с соединением с сервером.{Environment.NewLine}{ex.Message}
                                                                 """);
                            return false;
                        }

                        // JsonConvert throws on malformed JSON, which becomes the invalid-response
                        // warning showing the raw reply.
                        try { ground = JsonConvert.DeserializeObject<Answer>(outputStr); }
                        catch (Exception ex)
                        {
                            TaskDialog.Show("Предупреждение-2", $"""
                                                                 Неверный ответ сервера. Пожалуйста, сделайте скриншот ошибки и отошлите разработчику - support@orbis.example{Environment.NewLine}{outputStr}{Environment.NewLine}{ex.Message}
                                                                 """);
                            return false;
                        }

                        switch (ground.status)
                        {
                            case "Added":
                                {
                                    TaskDialog.Show("Регистрация завершена.", "Ваша копия программы зарегистрирована.");
                                    Zalvovik.Settings.Default.regstatus = "registered";
                                    Zalvovik.Settings.Default.reg_user_id = ground.userid;
                                    lasted_time_to_time(ground.lasted_time);
                                    Zalvovik.Settings.Default.Save();
                                    return true;
                                }
                            case "Finded":
                                {
                                    Zalvovik.Settings.Default.regstatus = "registered";
                                    lasted_time_to_time(ground.lasted_time);
                                    Zalvovik.Settings.Default.reg_user_id = ground.userid;
                                    Zalvovik.Settings.Default.Save();
                                    return true;
                                }
                            case "Expired":
                                {
                                    Zalvovik.Settings.Default.regstatus = "expired";
                                    Zalvovik.Settings.Default.reg_user_id = ground.userid;
                                    lasted_time_to_time(ground.lasted_time);
                                    Zalvovik.Settings.Default.Save();
                                    oplata(uiapp);
                                    return false;
                                }
                        }

                        break;
                    }
                // Periodic recheck, run when the counter is 11 or more or no user id is stored.
                // For example, a counter at 10 becomes 11 on entry and triggers a request. A
                // "registered" state that fails this condition drops into default and returns
                // true.
                case "registered" when (Zalvovik.Settings.Default.next_check > 10 || Zalvovik.Settings.Default.reg_user_id <= 0):
                    {
                        try { outputStr = send(url2, par2); }
                        catch (Exception ex)
                        {
                            TaskDialog.Show("Предупреждение-3", $"""
                                                                 Что-то пошло не так с соединением с сервером.{Environment.NewLine}{ex.Message}
                                                                 """);
                            return false;
                        }

                        try { ground = JsonConvert.DeserializeObject<Answer>(outputStr); }
                        catch (Exception ex)
                        {
                            TaskDialog.Show("Предупреждение-4", $"""
                                                                 Неверный ответ сервера. Пожалуйста, сделайте скриншот ошибки и отошлите разработчику - support@orbis.example{Environment.NewLine}{outputStr}{Environment.NewLine}{ex.Message}
                                                                 """);
                            return false;
                        }

                        switch (ground.status)
                        {
                            case "Finded":
                                {
                                    // Reset to 1; with the increment on entry, the tenth following
                                    // call raises it to 11 and requests again.
                                    Zalvovik.Settings.Default.next_check = 1;
                                    lasted_time_to_time(ground.lasted_time);
                                    Zalvovik.Settings.Default.reg_user_id = ground.userid;
                                    Zalvovik.Settings.Default.Save();
                                    return true;
                                }
                            case "Expired":
                                {
                                    Zalvovik.Settings.Default.regstatus = "expired";
                                    Zalvovik.Settings.Default.reg_user_id = ground.userid;
                                    lasted_time_to_time(ground.lasted_time);
                                    Zalvovik.Settings.Default.Save();
                                    oplata(uiapp);
                                    return false;
                                }
                        }

                        break;
                    }
                // Only "expired" does anything here; "registered" below the threshold and unknown
                // states fall out to return true.
                default:
                    {
                        if (Zalvovik.Settings.Default.regstatus == "expired")
                        {
                            try { outputStr = send(url2, par2); }
                            catch (Exception ex)
                            {
                                TaskDialog.Show("Предупреждение-5", $"""
                                                                     Что-то пошло не так с соединением с сервером.{Environment.NewLine}{ex.Message}
                                                                     """);
                                return false;
                            }

                            try { ground = JsonConvert.DeserializeObject<Answer>(outputStr); }
                            catch (Exception ex)
                            {
                                TaskDialog.Show("Предупреждение-6", $"""
                                                                     Неверный ответ сервера. Пожалуйста, сделайте скриншот ошибки и отошлите разработчику - support@orbis.example{Environment.NewLine}{outputStr}{Environment.NewLine}{ex.Message}
                                                                     """);
                                return false;
                            }

                            // A status that is still "Expired" reshows the prompt without saving.
                            // Any other status sets regstatus back to "no", so the following call
                            // goes through full registration.
                            switch (ground.status)
                            {
                                case "Expired":
                                    oplata(uiapp);
                                    return false;
                                default:
                                    {
                                        Zalvovik.Settings.Default.regstatus = "no";
                                        lasted_time_to_time(ground.lasted_time);
                                        Zalvovik.Settings.Default.reg_user_id = ground.userid;
                                        Zalvovik.Settings.Default.Save();
                                        return true;
                                    }
                            }
                        }

                        break;
                    }
            }

            return true;
        }

        /// <summary>
        /// Expiry prompt. Choosing purchase opens the buy page with the stored user id appended and
        /// turns subscription mode off. Choosing subscription turns tnMode on and passes it to
        /// ButtonEnabler.EnableDisable. Closing the dialog changes neither setting. In every case
        /// regstatus ends as "expired" and is saved.
        /// </summary>
        public static void oplata(UIApplication uiapp)
        {
            TaskDialog taskDialog = new TaskDialog("Пробный период закончился")
            {
                MainIcon = TaskDialogIcon.TaskDialogIconWarning,
                Title = "Предупреждение!",
                MainInstruction = "Пробный период закончился."
            };
            taskDialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Приобрести подписку на программу");
            taskDialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Включить режим подписки ТЕХНО");
            switch (taskDialog.Show())
            {
                case TaskDialogResult.CommandLink1:
                    // UseShellExecute makes the system open the URL with its registered handler
                    // instead of treating it as an executable.
                    _ = Process.Start(new ProcessStartInfo("http://orbis.example/buy.php&id=" +
                                                          Zalvovik.Settings.Default.reg_user_id)
                    {
                        UseShellExecute = true
                    });
                    Zalvovik.Settings.Default.tnMode = false;
                    Zalvovik.Settings.Default.Save();
                    break;
                case TaskDialogResult.CommandLink2:
                    {
                        Zalvovik.Settings.Default.tnMode = true;
                        Zalvovik.Settings.Default.Save();
                        ButtonEnabler.EnableDisable(Zalvovik.Settings.Default.tnMode, uiapp);
                        _ = TaskDialog.Show("Подписка ТЕХНО", "Подписка ТЕХНО активна!");
                        break;
                    }
            }

            Zalvovik.Settings.Default.regstatus = "expired";
            Zalvovik.Settings.Default.Save();
        }

        /// <summary>
        /// Posts par as a form body and returns the whole response text. Network errors and HTTP
        /// error statuses surface as exceptions from GetResponse, which callers turn into warnings.
        /// A fresh cookie container is used on each call, so no cookies carry over between
        /// requests.
        /// </summary>
        public static string send(string url, string par)
        {
            CookieContainer cookies = new CookieContainer();
            HttpWebRequest myRequest = (HttpWebRequest)WebRequest.Create(url);
            // Starts with the system proxy and the logged-on user's credentials. It then tries to
            // swap in an explicit WebProxy at the address resolved for this URL; any failure in
            // that step keeps the system proxy.
            myRequest.Proxy = WebRequest.GetSystemWebProxy();
            if (myRequest.Proxy != null) myRequest.Proxy.Credentials = CredentialCache.DefaultCredentials;
            var proxy = myRequest.Proxy;
            if (proxy != null)
            {
                try
                {
                    var proxyURI = proxy.GetProxy(myRequest.RequestUri).ToString();
                    myRequest.UseDefaultCredentials = true;
                    myRequest.Proxy = new WebProxy(proxyURI, false);
                    myRequest.Proxy.Credentials = CredentialCache.DefaultCredentials;
                }
                catch
                {
                    // ignored
                }
            }

            myRequest.CookieContainer = cookies;
            myRequest.Method = "POST";
            myRequest.ContentType = "application/x-www-form-urlencoded";
            using (Stream reqStream = myRequest.GetRequestStream())
            {
                // Encoding.Default decides how non-ASCII characters are sent; values from
                // BuildAuthorizationPostData are already percent-escaped.
                byte[] data = Encoding.Default.GetBytes(par);
                reqStream.Write(data, 0, data.Length);
            }

            using (HttpWebResponse response = (HttpWebResponse)myRequest.GetResponse())
            {
                using (StreamReader sr = new StreamReader(response.GetResponseStream()!))
                {
                    string result = sr.ReadToEnd();
                    return result;
                }
            }
        }

        /// <summary>
        /// Builds "cuid=…&amp;version=…" with both values percent-escaped and nulls turned into
        /// empty strings, so a space or &amp; in either value can't split the form fields.
        /// </summary>
        private static string BuildAuthorizationPostData(string computerUniqueId)
        {
            string version = InstalledVersionProvider.GetInstalledVersion();
            return "cuid=" + Uri.EscapeDataString(computerUniqueId ?? string.Empty) +
                   "&version=" + Uri.EscapeDataString(version ?? string.Empty);
        }

        /// <summary>
        /// Turns seconds into "N Дней M Часов " text and saves it to lasted_trial2, dropping
        /// minutes and seconds. Example: 200000 s gives 2 days (172800 s), leaving 27200 s, which
        /// is 7 hours, so the text is "2 Дней 7 Часов ". Negative input gives a negative hour
        /// count, so -3600 yields "0 Дней -1 Часов ".
        /// </summary>
        public static void lasted_time_to_time(int lasted_time_sec)
        {
            string output = "";
            output += TimeSpan.FromSeconds(lasted_time_sec).Days + " Дней ";
            lasted_time_sec -= 86400 * TimeSpan.FromSeconds(lasted_time_sec).Days;
            output += TimeSpan.FromSeconds(lasted_time_sec).Hours + " Часов ";
            Zalvovik.Settings.Default.lasted_trial2 = output;
            Zalvovik.Settings.Default.Save();
        }

        //Получаем точное время из Интернета
        public static DateTime GetNistTime()
        {
            // Sends a GET to a web server and reads the HTTP Date header from its reply, so the
            // result follows that server's clock instead of the local one.
            var myHttpWebRequest = (HttpWebRequest)WebRequest.Create("http://www.autodesk.com");
            var response = myHttpWebRequest.GetResponse();
            string todaysDates = response.Headers["date"];
            // ParseExact requires exactly this RFC 1123 layout, so a missing header or any other
            // layout throws. AssumeUniversal treats the text as UTC and returns it converted to
            // local time.
            return DateTime.ParseExact(todaysDates,
                "ddd, dd MMM yyyy HH:mm:ss 'GMT'",
                CultureInfo.InvariantCulture.DateTimeFormat,
                DateTimeStyles.AssumeUniversal);
        }
    }
}
