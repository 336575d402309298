/*
 * Reads a file path from the console and splits that file's text on a MIME-style boundary marker
 * into parts. Signature parts are saved as base64 text and replaced by the output of certutil.exe.
 * Signer XML parts are decoded and their names collected. Every other part is decoded as a
 * document body. Once all parts are read, each document is written as an HTML file headed by the
 * joined signer names. All outputs land in the executable's folder, and any exception ends in one
 * console error message.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Xml;

namespace LORVONO.eBank.OnlineFormProduct.P7MViewer
{
    class Program
    {
        /// <summary>
        /// Optionally stops for a debugger, then hands all work to CreateFiles; args are not read.
        /// </summary>
        static void Main(string[] args)
        {
            Trace.WriteLine("app started");

            // Only the exact string "1" triggers the break; a missing key gives null and the run
            // simply continues.
            if (ConfigurationManager.AppSettings["DebugBreak"] == "1")
            {
                Trace.WriteLine("DebugBreak is ON - waiting to be attached...");
                Debugger.Break();
            }

            CreateFiles();
        }

        /// <summary>
        /// Signature parts are processed as soon as they are met. XML and document parts are only
        /// collected here and written after the loop, so signer names reach every document whatever
        /// the part order.
        /// </summary>
        static void CreateFiles()
        {
            // Every output path is built by appending a backslash-prefixed name to this folder, so
            // files land beside the executable.
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            List<string> docs = new List<string>();
            List<string> signers = new List<string>();

            Console.WriteLine("Стартиране на P7M Viewer");
            Console.WriteLine("Моля, въведете пътя към p7m файла или го пуснете върху прозореца. След това натиснете бутона 'Enter'.");
            // A null or wrong path makes File.Exists false, which leads to the thrown exception
            // below.
            var path = Console.ReadLine();

            try
            {
                if (File.Exists(path))
                {
                    Console.WriteLine("Четене на файла.");
                    string text = File.ReadAllText(path);
                    var p7m = text.Split(new string[] { "------=_NextBoundry" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    // The first segment is the header before the first boundary, not a part.
                    p7m.RemoveAt(0); // get rid of the head;

                    // The final segment is the closing marker only if it contains "--"; otherwise
                    // it is kept and treated as a part.
                    if (p7m.Last().Contains("--"))
                    {
                        p7m.RemoveAt(p7m.Count - 1); // get rid of the end;
                    }

                    foreach (var item in p7m)
                    {
                        if (item.Contains("p7s"))
                        {
                            string fileName = "\\ClientSignatureInfo";
                            // Splitting on the first blank line separates the part headers from
                            // the body; the remaining pieces are joined back into one base64
                            // string.
                            List<string> p7s = item.Split(new string[] { "\r\n\r\n" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                            p7s.RemoveAt(0);// get rid of the head;
                            string base64 = string.Join(string.Empty, p7s.ToArray());

                            // Any part mentioning "bank" anywhere, headers included, is named as
                            // the bank signature instead of the client one.
                            if (item.Contains("bank"))
                            {
                                fileName = "\\BankSignatureInfo";
                            }

                            // Several signatures are joined with '_', so each piece gets an index
                            // suffix: "A_B" yields files _0 and _1. A trailing '_' adds an empty
                            // piece and its own file.
                            if (base64.Contains('_'))
                            {
                                int i = 0;
                                var p7sList = base64.Split('_').ToList();
                                foreach (var element in p7sList)
                                {
                                    // The base64 is written first because certutil is given a file
                                    // path, not data; its output then overwrites this same file.
                                    File.WriteAllText($"{dir}{fileName}_{i}.txt", element);

                                    Process cmd = new Process();
                                    ProcessStartInfo startInfo = new ProcessStartInfo();
                                    startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                    startInfo.CreateNoWindow = true;
                                    startInfo.UseShellExecute = false;
                                    startInfo.RedirectStandardOutput = true;
                                    startInfo.FileName = "certutil.exe";
                                    startInfo.Arguments = $"\"{dir}{fileName}_{i}.txt\"";
                                    cmd.StartInfo = startInfo;
                                    cmd.Start();
                                    // Standard output is read to the end before WaitForExit so a
                                    // full pipe cannot stall the child process.
                                    string output = cmd.StandardOutput.ReadToEnd();
                                    string info = $"{dir}{fileName}_{i}.txt";
                                    File.WriteAllText(info, output);
                                    cmd.WaitForExit();
                                    cmd.Dispose();
                                    i++;
                                }
                            }
                            else
                            {
                                // Same steps as the loop above, without an index suffix.
                                File.WriteAllText($"{dir + fileName}.txt", base64);
                                Process cmd = new Process();
                                ProcessStartInfo startInfo = new ProcessStartInfo();
                                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                startInfo.CreateNoWindow = true;
                                startInfo.UseShellExecute = false;
                                startInfo.RedirectStandardOutput = true;
                                startInfo.FileName = "certutil.exe";
                                startInfo.Arguments = $"\"{dir + fileName}.txt\"";
                                cmd.StartInfo = startInfo;
                                cmd.Start();
                                string output = cmd.StandardOutput.ReadToEnd();
                                string info = $"{dir + fileName}.txt";
                                File.WriteAllText(info, output);
                                cmd.WaitForExit();
                                cmd.Dispose();
                            }
                        }
                        else if (item.Contains("xml"))
                        {
                            // extract the signer's xml and add it to the signers
                            var xml = item.Split(new string[] { "\r\n\r\n" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                            xml.RemoveAt(0); // get rid of the head;
                            var base64 = string.Join(string.Empty, xml.ToArray());

                            // Invalid base64 throws a FormatException here, ending the whole run
                            // in the catch block.
                            byte[] data = Convert.FromBase64String(base64);
                            string decodedString = Encoding.UTF8.GetString(data);
                            // Only one trailing NUL is stripped; without this, LoadXml below would
                            // reject the string.
                            if (decodedString.EndsWith("\0"))
                            {
                                decodedString = decodedString.Remove(decodedString.Count() - 1);
                            }

                            signers.Add(decodedString);
                        }
                        else
                        {
                            // extract content of the document and add it to the docs
                            byte[] data = Convert.FromBase64String(item);
                            string decodedString = Encoding.UTF8.GetString(data);
                            docs.Add(decodedString);
                        }
                    }

                    // fill in signers' names in the docs
                    string docSigners = "Подписали: ";
                    // Each name is HTML-encoded and followed by ", ". For signers A and B the line
                    // is the prefix plus "A, B, ". A missing signer/name node makes InnerText
                    // throw a NullReferenceException.
                    foreach (var item in signers)
                    {
                        var doc = new XmlDocument();
                        doc.LoadXml(item);
                        docSigners += WebUtility.HtmlEncode(doc.SelectSingleNode(@"signer/name").InnerText) + ", ";
                    }

                    for (int i = 0; i < docs.Count; i++)
                    {
                        // The document text is inserted unencoded, as the HTML body.
                        string html = "<div>" + docSigners + "</div><div style='top:50px;'>" + docs.ElementAt(i) + "</div>";
                        byte[] bytes = Encoding.UTF8.GetBytes(html);
                        // Files are numbered from 0 in the order the parts appeared, and each run
                        // overwrites earlier ones.
                        File.WriteAllBytes(dir + "\\Document_" + i + ".html", bytes);
                    }
                }
                else
                {
                    // Routed through the same catch so a bad path shows the standard failure
                    // message.
                    throw new Exception("Няма такъв файл или пътят е грешен.");
                }

                Console.WriteLine($"Успешно създадени файлове. Генерираните файлове може да видите oт следната директория: {dir}");
                Console.WriteLine("Натиснете 'enter' за да изключите програмата.");
                Console.ReadLine();
            }
            catch (Exception ex)
            {
                // Only the exception message is shown; files already written stay on disk.
                Console.WriteLine($"Неуспешно създаване на файлове.");
                Console.WriteLine($"Exception: {ex.Message}");
                Console.ReadLine();
            }
        }
    }
}
