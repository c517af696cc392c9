/*
 * Updates and restarts a desktop executable in the startup folder. It waits two seconds, kills
 * running instances, and reads the server's last-write time for the executable from the
 * UpgradeList endpoint. When that time differs from the local file's, it downloads the new file
 * and stamps it with the server time. It then waits two more seconds and starts the executable.
 * Any exception jumps to the outer catch, which starts NeoiCube.exe from the startup folder
 * instead.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Windows.Forms;

namespace Zalvinor.China.iCUBE.Upgrade
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                System.Diagnostics.Debug.WriteLine(@"┏━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━┓");
                System.Diagnostics.Debug.WriteLine(@"┃Version 1.0.0");
                System.Diagnostics.Debug.WriteLine(@"┃Start Zalvinor.China.iCUBE.Upgrade.exe");

                // Two one-second pauses let the program close on its own before any remaining
                // instances are killed.
                for (int i = 1; i <= 2; i++)
                {
                    System.Diagnostics.Debug.WriteLine(@"┃Wait closing Zalvinor.China.iCUBE.exe " + i.ToString() + " seconds");
                    System.Threading.Thread.Sleep(1000);
                }

                System.Diagnostics.Debug.WriteLine(@"┃Kill Zalvinor.China.iCUBE.exe");
                Process[] processes = System.Diagnostics.Process.GetProcessesByName("Zalvinor.China.iCUBE");
                foreach (Process process in processes)
                {
                    process.Kill();
                    // Waiting for exit releases the lock on the executable before it may be
                    // deleted and rewritten.
                    process.WaitForExit();
                }

                string fileName = "Zalvinor.China.iCUBE.exe";
                string filePath = Application.StartupPath + @"\" + fileName;

                string[] listModels = new string[3] { "systemName", "upgradeModule", "customerName" };
                string[] listValues = new string[3] { "iCUBE", "System", "System" };
                string listUri = Common.GetUriCertify("UpgradeList", listModels, listValues);

                Stream stream = Common.GetStream(listUri);
                // A null stream, failed conversion, or empty table makes this line or the next
                // throw, which sends control to the outer catch.
                DataTable dt = Common.MakeDataTable(stream);
                // The trailing Z is removed so the text is parsed as written, with no conversion
                // from UTC to local time. This lets it compare with the stamp written later.
                DateTime serverFileDt = DateTime.Parse(dt.Rows[0]["FILE_LAST_WRITE_TIME"].ToString().Replace("Z",""));

                FileInfo fi = new FileInfo(filePath);
                DateTime localFileDt = fi.LastWriteTime;

                // Any difference, older or newer, triggers a download. A missing local file
                // reports a fixed placeholder time, so it is downloaded too.
                if (serverFileDt != localFileDt)
                {
                    var httpClient = new HttpClient();
                    httpClient.BaseAddress = new System.Uri("http://" + Common.CertifyServerInfo);
                    httpClient.DefaultRequestHeaders.Accept.Add(
                                new MediaTypeWithQualityHeaderValue("application/octet-stream"));

                    string[] downloadModels = new string[6] { "systemName", "folderName", "fileName", "customerName", "extensionName", "moduleName" };
                    string[] downloadValues = new string[6] { "iCUBE", "System", fileName, "System", "exe", "System" };
                    string downloadUri = Common.GetUriCertify("UpgradeFileDownload", downloadModels, downloadValues);

                    // .Result blocks until the response arrives, which keeps Main synchronous.
                    HttpResponseMessage response = httpClient.GetAsync(downloadUri).Result;
                    if (response.IsSuccessStatusCode)
                    {
                        byte[] filedata = response.Content.ReadAsByteArrayAsync().Result;
                        // The old file is deleted first because OpenOrCreate would otherwise leave
                        // trailing bytes from a longer previous file.
                        if (fi.Exists) fi.Delete();

                        FileStream fs = null;
                        try
                        {
                            fs = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.Write);
                            fs.Write(filedata, 0, filedata.Length);
                            fs.Close();

                            fi = new FileInfo(filePath);
                            fi.IsReadOnly = false;
                            // Stamping the server time makes the next run's comparison equal, so
                            // the same file is not downloaded again.
                            fi.LastWriteTime = serverFileDt;
                            System.Diagnostics.Debug.WriteLine(@"┃" + fileName + " Download complete.");
                        }
                        catch
                        {
                            System.Diagnostics.Debug.WriteLine(@"┃Failed to save system program.");
                            // Rethrowing sends control to the outer catch, which starts
                            // NeoiCube.exe rather than a possibly incomplete download.
                            throw;
                        }
                        finally
                        {
                            if (fs != null) fs.Dispose();
                        }
                    }
                    else
                    {
                        // On a failed status, the existing local file is kept and still started
                        // below.
                        System.Diagnostics.Debug.WriteLine(@"┃System program download error.");
                    }
                }

                System.Diagnostics.Debug.WriteLine(@"┃Start Zalvinor.China.iCUBE.exe");
                for (int i = 1; i <= 2; i++)
                {
                    System.Diagnostics.Debug.WriteLine(@"┃Wait starting Zalvinor.China.iCUBE.exe " + i.ToString() + " seconds");
                    System.Threading.Thread.Sleep(1000);
                }

                System.Diagnostics.Process.Start(filePath);
                System.Diagnostics.Debug.WriteLine(@"┗━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━┛");
            }
            catch
            {
                System.Diagnostics.Debug.WriteLine(@"┃ERROR : Zalvinor.China.iCUBE.exe restart!");
                // This fallback runs for any exception from the steps above, including a failure
                // to start the main executable.
                System.Diagnostics.Process.Start(Application.StartupPath + @"\NeoiCube.exe");
                System.Diagnostics.Debug.WriteLine(@"┗━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━┛");
            }
        }
    }
}
