/*
 * Decides whether the add-in may run by combining a call counter kept in application settings with
 * form posts to a remote server. The machine is identified by the System Information UUID, read
 * from the raw SMBIOS table through kernel32, walked structure by structure and formatted as an
 * uppercase GUID string. AuthorizationResult increments next_check on every call. In tnMode it
 * posts TNStatistics counters once the counter exceeds 10; otherwise it posts the machine id and
 * installed version and moves regstatus between "no", "registered" and "expired" according to the
 * JSON status the server returns. An expired status shows the oplata dialog, and
 * lasted_time_to_time stores the remaining time as text.
 */
using System;
using System.Linq;
using System.Net;
using System.IO;
using System.Text;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;
using System.Runtime.InteropServices;
using Newtonsoft.Json;

namespace Entitl
{
    /// <summary>
    /// Класс системы авторизации
    /// </summary>
    public class Authorization
    {
        private const uint RawSmbiosTableProvider = 0x52534D42; // 'RSMB'

        /// <summary>
        /// Called twice in TryReadComputerSystemProductUuid. With a zero buffer and size it returns
        /// the number of bytes needed. With a buffer it returns the number of bytes written. In
        /// both cases 0 means failure.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint GetSystemFirmwareTable(
          uint firmwareTableProviderSignature,
          uint firmwareTableId,
          IntPtr firmwareTableBuffer,
          uint bufferSize);

        /// <summary>
        /// Returns the SMBIOS UUID or throws InvalidOperationException. AuthorizationResult calls
        /// this outside its try blocks, so the exception leaves AuthorizationResult after
        /// next_check has already been incremented and saved.
        /// </summary>
        private static string GetMachineIdentifier()
        {
            string uuid = TryReadComputerSystemProductUuid();
            if (!string.IsNullOrWhiteSpace(uuid))
            {
                return uuid;
            }

            throw new InvalidOperationException(
              "Не удалось получить UUID компьютера из SMBIOS. " +
              "Авторизация не может быть выполнена без совместимого идентификатора машины.");
        }

        /// <summary>
        /// Uses the usual two-call pattern: first ask for the size, then allocate unmanaged memory
        /// of that size and fill it. An exception in the API calls, the allocation, the copy or the
        /// parsing becomes null. The finally block frees the buffer on every path.
        /// </summary>
        private static string TryReadComputerSystemProductUuid()
        {
            IntPtr buffer = IntPtr.Zero;

            try
            {
                uint requiredSize = GetSystemFirmwareTable(RawSmbiosTableProvider, 0, IntPtr.Zero, 0);
                if (requiredSize == 0)
                {
                    return null;
                }

                buffer = Marshal.AllocHGlobal((int)requiredSize);
                uint copiedSize = GetSystemFirmwareTable(RawSmbiosTableProvider, 0, buffer, requiredSize);
                if (copiedSize == 0)
                {
                    return null;
                }

                // Only the byte count reported by the second call is copied into managed memory,
                // so parsing never sees unwritten parts of the buffer.
                byte[] rawSmbiosData = new byte[copiedSize];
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
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
        }

        /// <summary>
        /// Parses the Windows RawSMBIOSData layout. It has four header bytes (calling method and
        /// version), a 32-bit table length at offset 4, and the structure table starting at offset
        /// 8. Each structure starts with a type byte and the length of its formatted area. A set of
        /// strings follows that area and ends with two zero bytes. Every malformed case returns
        /// null; nothing is thrown.
        /// </summary>
        private static string TryExtractSystemProductUuid(byte[] rawSmbiosData)
        {
            if (rawSmbiosData == null || rawSmbiosData.Length < 8)
            {
                return null;
            }

            // The end is clamped to the array length, so an overstated length field cannot push
            // reads past the data. For example, a Length of 3000 with 2500 bytes copied gives
            // tableEnd 2500.
            int tableLength = BitConverter.ToInt32(rawSmbiosData, 4);
            int tableOffset = 8;
            int tableEnd = Math.Min(rawSmbiosData.Length, tableOffset + tableLength);
            int offset = tableOffset;

            // Four bytes is the smallest structure header: type, length and a two-byte handle.
            while (offset + 4 <= tableEnd)
            {
                byte type = rawSmbiosData[offset];
                byte formattedLength = rawSmbiosData[offset + 1];

                // A length under 4, or a formatted area that runs past tableEnd, means the
                // following boundaries cannot be trusted, so parsing stops instead of guessing.
                if (formattedLength < 4 || offset + formattedLength > tableEnd)
                {
                    return null;
                }

                // Type 1 is the SMBIOS System Information structure. Its UUID is 16 bytes starting
                // at offset 8 of the structure, so the formatted area must be at least 8 + 16 = 24
                // bytes to hold it.
                if (type == 1)
                {
                    if (formattedLength < 24)
                    {
                        return null;
                    }

                    byte[] uuidBytes = new byte[16];
                    Array.Copy(rawSmbiosData, offset + 8, uuidBytes, 0, 16);
                    return FormatSmbiosUuid(uuidBytes);
                }

                // Type 127 is the SMBIOS end-of-table marker, so reaching it means there is no
                // System Information structure.
                if (type == 127)
                {
                    return null;
                }

                // Skips the string set that follows the formatted area. A negative result means no
                // terminator was found before tableEnd.
                offset = FindNextSmbiosStructureOffset(rawSmbiosData, offset + formattedLength, tableEnd);
                if (offset < 0)
                {
                    return null;
                }
            }

            return null;
        }

        /// <summary>
        /// Scans from the first byte after the formatted area for two consecutive zero bytes and
        /// returns the offset just past them. A structure with no strings still ends in two zeros,
        /// so it is found at once: with stringAreaOffset 50 and zeros at 50 and 51, the result is
        /// 52. Returns -1 when no such pair occurs before tableEnd.
        /// </summary>
        private static int FindNextSmbiosStructureOffset(byte[] rawSmbiosData, int stringAreaOffset, int tableEnd)
        {
            for (int index = stringAreaOffset; index + 1 < tableEnd; index++)
            {
                if (rawSmbiosData[index] == 0 && rawSmbiosData[index + 1] == 0)
                {
                    return index + 2;
                }
            }

            return -1;
        }

        /// <summary>
        /// In SMBIOS, an all-zero UUID means not present and all 0xFF means present but not set.
        /// Both give null, so neither ever becomes a machine id. Otherwise the Guid byte
        /// constructor reads the first three fields little-endian, which is the SMBIOS ordering.
        /// The result is rendered in the hyphenated form and uppercased.
        /// </summary>
        private static string FormatSmbiosUuid(byte[] uuidBytes)
        {
            bool isAllZeros = uuidBytes.All(value => value == 0);
            bool isAllOnes = uuidBytes.All(value => value == 0xFF);

            if (isAllZeros || isAllOnes)
            {
                return null;
            }

            return new Guid(uuidBytes).ToString().ToUpperInvariant();
        }

        /// <summary>
        /// Результат авторизации
        /// </summary>
        /// <param name="uiapp">UIApplication Revit</param>
        /// <returns>True - разрешено работать, False - работа запрещена</returns>
        public static bool AuthorizationResult(UIApplication uiapp)
        {
            // The counter is incremented and saved before any branch. Every call therefore
            // advances next_check, including calls that later return false or throw.
            Zalvovik.Settings.Default.next_check += 1;
            Zalvovik.Settings.Default.Save();
            // This branch never contacts the registration endpoint. It also leaves next_check
            // unchanged, so once the counter exceeds 10 every later call posts the statistics
            // again.
            if (Zalvovik.Settings.Default.tnMode)
            {
                if (Zalvovik.Settings.Default.next_check > 10)
                {
                    var machineId = GetMachineIdentifier();
                    var url = @"http://licensing.example/tn/statistics.php";
                    // The body carries the machine id and each TNStatistics counter as name=value
                    // pairs. The server's reply is not read.
                    var post_data = "guid=" + machineId
                        + "&sootvetstvie=" + Zalvovik.Core.TNStatistics.Default.sootvetstvie.ToString()
                        + "&refresh=" + Zalvovik.Core.TNStatistics.Default.refresh.ToString()
                        + "&drafting=" + Zalvovik.Core.TNStatistics.Default.drafting.ToString()
                        + "&porozhki=" + Zalvovik.Core.TNStatistics.Default.porozhki.ToString()
                        + "&roof_drafting=" + Zalvovik.Core.TNStatistics.Default.roof_drafting.ToString()
                        + "&CeilingCreate=" + Zalvovik.Core.TNStatistics.Default.CeilingCreate.ToString()
                        + "&CeilingRebuild=" + Zalvovik.Core.TNStatistics.Default.CeilingRebuild.ToString();
                    // Only a transport failure matters here. It shows a warning and denies work
                    // even though the response content is never examined.
                    try
                    {
                        send(url, post_data);
                    }
                    catch (System.Exception e)
                    {
                        TaskDialog.Show("Предупреждение-1", "Что-то пошло не так с соединением с сервером." + Environment.NewLine + e.Message);
                        return false;
                    }
                }
                return true;
            }
            else
            {
                // All three stages below send the same body, built once: the percent-escaped cuid
                // and version.
                var machineId = GetMachineIdentifier();
                var url = @"http://licensing.example/lg/register.php";
                var post_data = BuildAuthorizationPostData(machineId);
                string response = "";

                // Stage for an unregistered copy, which contacts the server on every call. "Added"
                // and "Finded" both mark the copy registered and store the user id and remaining
                // time; only "Added" tells the user. "Expired" stores the same data and opens
                // oplata. Any other status leaves regstatus at "no" and falls through to the final
                // else, which returns true.
                if (Zalvovik.Settings.Default.regstatus == "no")
                {
                    try
                    {
                        response = send(url, post_data);
                    }
                    catch (System.Exception e)
                    {
                        TaskDialog.Show("Предупреждение-1", "Что-то пошло не так с соединением с сервером." + Environment.NewLine + e.Message);
                        return false;
                    }
                    Answer answer;
                    try
                    {
                        answer = JsonConvert.DeserializeObject<Answer>(response);
                    }
                    catch (System.Exception e)
                    {
                        TaskDialog.Show("Предупреждение-2", "Неверный ответ сервера. Пожалуйста, сделайте скриншот ошибки и отошлите разработчику - support@licensing.example" + Environment.NewLine + response + Environment.NewLine + e.Message);
                        return false;
                    }
                    if (answer.status == "Added")
                    {
                        TaskDialog.Show("Регистрация завершена.", "Ваша копия программы зарегистрирована.");
                        Zalvovik.Settings.Default.regstatus = "registered";
                        Zalvovik.Settings.Default.reg_user_id = answer.userid;
                        lasted_time_to_time(answer.lasted_time);
                        Zalvovik.Settings.Default.Save();
                        return true;
                    }
                    if (answer.status == "Finded")
                    {
                        Zalvovik.Settings.Default.regstatus = "registered";
                        lasted_time_to_time(answer.lasted_time);
                        Zalvovik.Settings.Default.reg_user_id = answer.userid;
                        Zalvovik.Settings.Default.Save();
                        return true;
                    }
                    if (answer.status == "Expired")
                    {
                        Zalvovik.Settings.Default.regstatus = "expired";
                        Zalvovik.Settings.Default.reg_user_id = answer.userid;
                        lasted_time_to_time(answer.lasted_time);
                        Zalvovik.Settings.Default.Save();
                        oplata(uiapp);
                        return false;
                    }
                }
                // Periodic re-check for a registered copy. It runs once the counter passes 10, or
                // when no positive user id is stored. "Finded" resets next_check to 1. Each later
                // call adds 1, so the counter reaches 11 and triggers the next server call on the
                // tenth call after the reset. "Expired" switches the copy to expired and opens
                // oplata. Other statuses fall through and return true.
                if (Zalvovik.Settings.Default.regstatus == "registered" && (Zalvovik.Settings.Default.next_check > 10 || Zalvovik.Settings.Default.reg_user_id <= 0))
                {
                    try
                    {
                        response = send(url, post_data);
                    }
                    catch (System.Exception e)
                    {
                        TaskDialog.Show("Предупреждение-3", "Что-то пошло не так с соединением с сервером." + Environment.NewLine + e.Message);
                        return false;
                    }
                    Answer answer;
                    try
                    {
                        answer = JsonConvert.DeserializeObject<Answer>(response);
                    }
                    catch (System.Exception e)
                    {
                        TaskDialog.Show("Предупреждение-4", "Неверный ответ сервера. Пожалуйста, сделайте скриншот ошибки и отошлите разработчику - support@licensing.example" + Environment.NewLine + response + Environment.NewLine + e.Message);
                        return false;
                    }
                    if (answer.status == "Finded")
                    {
                        Zalvovik.Settings.Default.next_check = 1;
                        lasted_time_to_time(answer.lasted_time);
                        Zalvovik.Settings.Default.reg_user_id = answer.userid;
                        Zalvovik.Settings.Default.Save();
                        return true;
                    }
                    if (answer.status == "Expired")
                    {
                        Zalvovik.Settings.Default.regstatus = "expired";
                        Zalvovik.Settings.Default.reg_user_id = answer.userid;
                        lasted_time_to_time(answer.lasted_time);
                        Zalvovik.Settings.Default.Save();
                        oplata(uiapp);
                        return false;
                    }
                }
                // An expired copy is checked on every call. Any status other than "Expired" puts
                // regstatus back to "no" and allows work, so the next call goes through the
                // unregistered stage to learn the current status. A continuing "Expired" opens
                // oplata again and denies work.
                if (Zalvovik.Settings.Default.regstatus == "expired")
                {
                    try
                    {
                        response = send(url, post_data);
                    }
                    catch (System.Exception e)
                    {
                        TaskDialog.Show("Предупреждение-5", "Что-то пошло не так с соединением с сервером." + Environment.NewLine + e.Message);
                        return false;
                    }
                    Answer answer;
                    try
                    {
                        answer = JsonConvert.DeserializeObject<Answer>(response);
                    }
                    catch (System.Exception e)
                    {
                        TaskDialog.Show("Предупреждение-6", "Неверный ответ сервера. Пожалуйста, сделайте скриншот ошибки и отошлите разработчику - support@licensing.example" + Environment.NewLine + response + Environment.NewLine + e.Message);
                        return false;
                    }
                    if (answer.status != "Expired")
                    {
                        Zalvovik.Settings.Default.regstatus = "no";
                        lasted_time_to_time(answer.lasted_time);
                        Zalvovik.Settings.Default.reg_user_id = answer.userid;
                        Zalvovik.Settings.Default.Save();
                        return true;
                    }
                    else
                    {
                        oplata(uiapp);
                        return false;
                    }
                }
                else
                {
                    // Reached by a registered copy between periodic checks, and by statuses that
                    // none of the stages above handle.
                    return true;
                }
            }
        }

        /// <summary>
        /// Shows a two-choice dialog. The first choice opens the purchase page in the default
        /// browser with reg_user_id appended and clears tnMode. The second sets tnMode and passes
        /// the new value to tn.ButtonEnabler.EnableDisable. Closing the dialog without a choice
        /// changes only regstatus. Every outcome ends with regstatus saved as "expired". Because a
        /// set tnMode sends later AuthorizationResult calls into the statistics branch, regstatus
        /// has no effect there until tnMode is cleared again.
        /// </summary>
        public static void oplata(UIApplication uiapp)
        {
            TaskDialog mainDialog = new TaskDialog("Пробный период закончился");
            mainDialog.MainIcon = TaskDialogIcon.TaskDialogIconWarning;
            mainDialog.Title = "Предупреждение!";
            mainDialog.MainInstruction = "Пробный период закончился.";
            mainDialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Приобрести подписку на программу");
            mainDialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Включить режим подписки ТЕХНО");

            switch (mainDialog.Show())
            {
                case TaskDialogResult.CommandLink1:
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(@"http://licensing.example/buy.php&id=" + Zalvovik.Settings.Default.reg_user_id.ToString()) { UseShellExecute = true });
                    Zalvovik.Settings.Default.tnMode = false;
                    Zalvovik.Settings.Default.Save();
                    break;
                case TaskDialogResult.CommandLink2:
                    Zalvovik.Settings.Default.tnMode = true;
                    Zalvovik.Settings.Default.Save();
                    tn.ButtonEnabler.EnableDisable(Zalvovik.Settings.Default.tnMode, uiapp);
                    TaskDialog.Show("Подписка ТЕХНО", "Подписка ТЕХНО активна!");
                    break;
            }
            Zalvovik.Settings.Default.regstatus = "expired";
            Zalvovik.Settings.Default.Save();
        }

        /// <summary>
        /// Posts par as form data and returns the whole response body. Connection errors, and the
        /// WebException that GetResponse throws for an error HTTP status, propagate to the caller;
        /// AuthorizationResult turns them into a warning dialog and a false result.
        /// </summary>
        public static string send(string url, string par)
        {
            var cookieContainer = new CookieContainer();

            var request = (HttpWebRequest)WebRequest.Create(url);
            // Starts with the system proxy and the current Windows credentials. It then tries to
            // replace this with a WebProxy fixed to the address the system proxy picks for this
            // request URI. If that resolution fails, the exception is ignored and the system proxy
            // set here stays in place.
            request.Proxy = WebRequest.GetSystemWebProxy();
            if (request.Proxy != null)
                request.Proxy.Credentials = CredentialCache.DefaultCredentials;
            IWebProxy iWebProxy = request.Proxy;
            if (iWebProxy != null)
            {
                try
                {
                    string currentProxyServerUri = iWebProxy.GetProxy(request.RequestUri).ToString();
                    request.UseDefaultCredentials = true;
                    request.Proxy = new WebProxy(currentProxyServerUri, false);
                    request.Proxy.Credentials = CredentialCache.DefaultCredentials;
                }
                catch
                {
                }
            }
            request.CookieContainer = cookieContainer;
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            using (var writeStream = request.GetRequestStream())
            {
                // Encoding.Default depends on the runtime and the system. The bodies built in this
                // class are ASCII: hex digits, hyphens, numbers, names and percent escapes.
                byte[] requestBytes = System.Text.Encoding.Default.GetBytes(par);
                writeStream.Write(requestBytes, 0, requestBytes.Length);//ЗАПИСЫВАЕМ В ТЕЛО HTTP-ПОСТ-ЗАПРОСА:
            }

            using (var response = (HttpWebResponse)request.GetResponse())
            {
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    var responseData = reader.ReadToEnd();
                    return responseData;
                }
            }
        }

        /// <summary>
        /// Builds "cuid=...&amp;version=...". Each value goes through Uri.EscapeDataString, so a
        /// space in the version becomes %20. A null value is replaced by an empty string, so the
        /// field is still present.
        /// </summary>
        private static string BuildAuthorizationPostData(string computerUniqueId)
        {
            string revitVersion = Zalvovik.Core.Installation.InstalledVersionProvider.GetInstalledVersion();

            return "cuid=" + Uri.EscapeDataString(computerUniqueId ?? string.Empty)
                + "&version=" + Uri.EscapeDataString(revitVersion ?? string.Empty);
        }

        /// <summary>
        /// Converts seconds into whole days and leftover whole hours, drops minutes and seconds,
        /// and saves the text to lasted_trial2. For example, 200000 s is 2 days (172800 s); the
        /// remaining 27200 s is 7 hours (25200 s), giving "2 Дней 7 Часов ".
        /// </summary>
        public static void lasted_time_to_time(int lasted_time_sec)
        {
            var lasted_time_string = "";
            lasted_time_string += TimeSpan.FromSeconds(lasted_time_sec).Days.ToString() + " Дней ";
            lasted_time_sec -= 86400 * TimeSpan.FromSeconds(lasted_time_sec).Days;
            lasted_time_string += TimeSpan.FromSeconds(lasted_time_sec).Hours.ToString() + " Часов ";
            Zalvovik.Settings.Default.lasted_trial2 = lasted_time_string;
            Zalvovik.Settings.Default.Save();
        }

        //Функция получения точного времени с интернета
        public static DateTime GetNistTime()
        {
            // Reads the Date header of an HTTP response and parses it in the fixed RFC 1123 GMT
            // format. Because of AssumeUniversal, the returned DateTime is converted to local
            // time. A missing or differently formatted header makes ParseExact throw.
            var myHttpWebRequest = (HttpWebRequest)WebRequest.Create("http://www.autodesk.com");
            var response = myHttpWebRequest.GetResponse();
            string todaysDates = response.Headers["date"];

            return DateTime.ParseExact(todaysDates,
                                       "ddd, dd MMM yyyy HH:mm:ss 'GMT'",
                                       System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat,
                                       System.Globalization.DateTimeStyles.AssumeUniversal);
        }

        /// <summary>
        /// Shape of the server's JSON reply. lasted_time is in seconds, as lasted_time_to_time
        /// expects. status is compared against "Added", "Finded" and "Expired". Keys missing from
        /// the reply leave 0 or null.
        /// </summary>
        public class Answer
        {
            public int userid { get; set; }
            public int lasted_time { get; set; }
            public string status { get; set; }
        }
    }
}
