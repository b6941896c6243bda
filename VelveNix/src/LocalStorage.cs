/*
 * Finds a browser's local-storage files under the current user's profile and polls them for the
 * bytes of a UIID string until a match turns up or a time limit passes. CheckUIID gets the file
 * list once from GetLocalStoragePaths, then on each pass reads every file in full into a byte list
 * and scans it with SearchBytes. MiscHelper holds two string helpers: one takes the first
 * ';'-separated field of an account string, optionally only its last N characters, and one tests
 * whether text parses as JSON with LitJson. Errors are logged through Global.Logger and returned
 * as empty results or false rather than thrown.
 */
using LitJson;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace VelveNix
{
    internal class LocalStorage
    {
        /// <summary>
        /// Maps a browser name to its storage files. For Edge, Chrome and Opera it returns only the
        /// .log and .ldb files in the Local Storage folder, and for Firefox every file in any
        /// profile whose name contains webappsstore.sqlite. An unknown name or any exception, such
        /// as a missing folder, is logged, shown in a message box and returned as an empty array,
        /// so callers never receive null.
        /// </summary>
        public static string[] GetLocalStoragePaths(string browser)
        {
            string path = string.Empty;
            try
            {
                string p = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                path = p.Substring(0, p.LastIndexOf('\\'));
                switch (browser)
                {
                    case "Edge":
                        return Directory.GetFiles(path + @"\Local\Microsoft\Edge\User Data\Default\Local Storage\leveldb", "*.*", SearchOption.AllDirectories).Where(s => s.EndsWith(".log") || s.EndsWith(".ldb")).ToArray();
                    case "Chrome":
                        return Directory.GetFiles(path + @"\Local\Google\Chrome\User Data\Default\Local Storage\leveldb", "*.*", SearchOption.AllDirectories).Where(s => s.EndsWith(".log") || s.EndsWith(".ldb")).ToArray();
                    case "Firefox":
                        return Directory.GetFiles(path + @"\Roaming\Mozilla\Firefox\Profiles", "*webappsstore.sqlite*", SearchOption.AllDirectories);
                    case "Opera":
                        return Directory.GetFiles(path + @"\Roaming\Opera Software\Opera Stable\Local Storage", "*.*", SearchOption.AllDirectories).Where(s => s.EndsWith(".log") || s.EndsWith(".ldb")).ToArray();
                    default:
                        string loggingString = string.Format("指定瀏覽器類型：{0}，目前僅支援Edge、Chrome、Firefox、Opera等瀏覽器進行多使用者帳戶同時使用功能", browser);
                        Global.Logger.Warn(loggingString);
                        System.Windows.MessageBox.Show(loggingString);
                        return new string[0];
                }
            }
            catch (Exception e)
            {
                string loggingString = string.Format("取得LocalStorage路徑失敗，指定瀏覽器類型：{0}，錯誤訊息：{1}，路徑: {2}", browser, e.Message, path);
                Global.Logger.Warn(loggingString);
                System.Windows.MessageBox.Show(loggingString);
                return new string[0];
            }
        }

        /// <summary>
        /// Returns true as soon as any storage file contains the UIID bytes. Returns false after
        /// about waitMilliseconds or on any exception. Every pass rereads all files from the start.
        /// </summary>
        public static bool CheckUIID(string uiid, string browser, int waitMilliseconds, long writeTime)
        {
            try
            {
                var wi = System.Security.Principal.WindowsIdentity.GetCurrent();
                var user = wi.Name;
                Global.Logger.Debug(string.Format("Check uuid {0} for user {1}", uiid, user));
                //https://stackoverflow.com/questions/9343594/how-to-search-a-byte-array-within-another-byte-array
                List<byte> searchString = Encoding.Default.GetBytes(uiid).ToList();
                // The needle holds the UIID bytes in Encoding.Default, so a match needs the UIID
                // stored in that byte form. The file list is taken only once, so files created
                // later are never searched.
                string[] localFiles = GetLocalStoragePaths(browser);
                Global.Logger.Debug(string.Format("瀏覽器的Local Storage檔案數: {0}", localFiles.Length));
                DateTime startFindingTime = DateTime.Now;
                TimeSpan elapsedTime;
                do
                {
                    elapsedTime = DateTime.Now - startFindingTime;
                    // The limit is checked only at the start of a pass, so the total wait can run
                    // past waitMilliseconds by one full pass, including 50 ms per file.
                    if (elapsedTime > TimeSpan.FromMilliseconds(waitMilliseconds))
                    {
                        // 若等待時間內沒找到帳號UIID，則離開
                        break;
                    }
                    else if (localFiles.Length == 0)
                    {
                        // When no files were found, the loop just waits out waitMilliseconds in 100
                        // ms steps, since the file list is never fetched again.
                        Global.Logger.Info("異常: 沒有瀏覽器({0})的Local Storage檔案", browser);
                        Thread.Sleep(100); //冷卻一下，表示正常落差
                        continue;
                    }

                    // A single list is reused for every file and cleared at the start of each one,
                    // so a match can never span the end of one file and the start of the next.
                    List<byte> haystack = new List<byte>();
                    foreach (string filePath in localFiles)
                    {
                        try
                        {
                            // FileShare.ReadWrite allows the open while the browser still has the
                            // file open for writing; a conflicting lock still raises the
                            // IOException handled below.
                            using (FileStream f = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            {
                                haystack.Clear();
                                while (true)
                                {
                                    // Reads one byte per call until ReadByte returns -1 at end of
                                    // file, so the whole file sits in memory before the search
                                    // starts.
                                    int readInt = f.ReadByte();
                                    if (readInt < 0)
                                    {
                                        break;
                                    }
                                    haystack.Add((byte)readInt);
                                }
                                // Returning from inside the using block still disposes the stream.
                                if (SearchBytes(haystack, searchString) >= 0)
                                {
                                    Global.Logger.Debug(string.Format("在 {0} 的 LocalStorage裡面找到 uiid({1}) 了 ({2})", user, uiid, filePath));
                                    return true;
                                }
                                f.Close();
                            }
                        }
                        catch (IOException)
                        {
                            // A locked or removed file is skipped for this pass and tried again on
                            // the next one.
                            Global.Logger.Warn(string.Format("FileStream IOException(file is locked), UIID：{0}，file：{1}", uiid, Path.GetFileName(filePath)));

                        }
                        Thread.Sleep(50);
                    }
                } while (true);
            }
            catch (Exception e)
            {
                Global.Logger.Warn(string.Format("執行CheckUIID指令失敗。UIID：{0}，錯誤訊息：{1}", uiid, e.Message));
                return false;
            }
            return false;
        }
        /// <summary>
        /// A plain nested-loop search that returns the first start index of needle in haystack, or
        /// -1. The last start tried is haystack.Count minus needle.Count, so a 10-byte haystack and
        /// a 3-byte needle try starts 0 through 7. A needle longer than the haystack gives a
        /// negative limit and returns -1, and an empty needle returns 0.
        /// </summary>
        private static int SearchBytes(List<byte> haystack, List<byte> needle)
        {
            int len = needle.Count;
            int limit = haystack.Count - len;
            for (int i = 0; i <= limit; i++)
            {
                int k = 0;
                for (; k < len; k++)
                {
                    if (needle[k] != haystack[i + k]) break;
                }
                if (k == len) return i;
            }
            return -1;
        }
    }
    internal class MiscHelper
    {
        /// <summary>
        /// Returns the text before the first ';', so "abc123;x" gives "abc123". With withLastN set
        /// to 3 it gives "123". Any exception, such as a null rawAcc or a withLastN larger than the
        /// field, is logged and returns an empty string.
        /// </summary>
        public static string GetAccFromRaw(string rawAcc, int withLastN = 0)
        {
            try
            {
                string[] splittedWords = rawAcc.Split(';');
                if ((splittedWords.Length == 0) || (splittedWords == null))
                {
                    throw new Exception("錯誤的帳號格式:" + rawAcc);
                }
                else
                {
                    if (withLastN == 0)
                    {
                        return splittedWords[0];
                    }
                    else
                    {
                        return splittedWords[0].Substring(splittedWords[0].Length - withLastN, withLastN);
                    }
                }
            }
            catch (Exception e)
            {
                Global.Logger.Error(e.ToString());
                return string.Empty;
            }
        }
        /// <summary>
        /// Null or empty text is false. Any other text is true only if JsonMapper.ToObject parses
        /// it without throwing, and the parsed result is discarded.
        /// </summary>
        public static bool IsValidJsonString(string inStr)
        {
            if (string.IsNullOrEmpty(inStr))
            {
                return false;
            }
            try
            {
                JsonMapper.ToObject(inStr);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
    }
}
