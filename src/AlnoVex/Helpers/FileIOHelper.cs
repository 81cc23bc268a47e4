/*
 * Static file helpers: find the running assembly's folder, write or append a string to a text
 * file, and read a whole text file with retries on opening. Each method records its current step
 * in a stage string. A failure is rethrown as an Exception whose message names that step, with the
 * original kept as the inner exception.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Reflection;

namespace AlnoVex.Helpers
{
   public class FileIOHelper
    {
        public static string GetCurrentFolderForApplication()
        {
            // Uses the folder of the assembly that contains this class.
            string path = System.Reflection.Assembly.GetExecutingAssembly().Location;
            path = Path.GetDirectoryName(path);
            return path;
        }
        public static string GetCurrentFolderForService()
        {
            // Uses the folder of the assembly whose method called this one.
            string path = System.Reflection.Assembly.GetCallingAssembly().Location;
            path = Path.GetDirectoryName(path);
            return path;
        }

        /// <summary>
        /// Записывает строку в файл
        /// </summary>
        /// <param name="FileName">Имя файла</param>
        /// <param name="str">Строка</param>
        public static void WriteStringToFile(string FileName, string str)
        {
            string stage = "";
            TextWriter tex = null;
            try
            {
                stage = "Deleting file " + FileName;
                // File.Delete does nothing when the file is absent, so writing a new file works.
                File.Delete(FileName);
                stage = "Creating and opening file " + FileName;
                tex = new StreamWriter(FileName);
                stage = "Writing file " + FileName;
                // WriteLine adds a line break, so the file holds str followed by a newline.
                tex.WriteLine(str);
                // This stage value is never reported by the catch below, because Close runs in the
                // finally block and its exceptions are not wrapped.
                stage = "Closing file " + FileName;
            }
            catch (Exception exc)
            {
                string msg = string.Format("Error {0}: {1}",  stage, exc.ToString());
                // Produces messages such as "Error Writing file X: …", with the original exception
                // kept as InnerException.
                throw new Exception(msg, exc);
            }
            finally
            {
                if (tex != null) tex.Close();
            }
        }

        public static void AppendStringToFile(string FileName, string str, bool AppendCRLF)
        {
            string stage = "";
            TextWriter tex = null;
            try
            {
                stage = "Creating and opening file " + FileName;
                // Append mode creates the file if needed and keeps any existing content.
                tex = new StreamWriter(FileName, true);
                stage = "Writing file " + FileName;
                tex.Write(str);
                // When AppendCRLF is true, Environment.NewLine is written after str.
                if (AppendCRLF) tex.WriteLine();
                stage = "Closing file " + FileName;
            }
            catch (Exception exc)
            {
                string msg = string.Format("Error {0}: {1}", stage, exc.ToString());
                throw new Exception(msg, exc);
            }
            finally
            {
                if (tex != null) tex.Close();
            }
        }

        /// <summary>
        /// Чтение строки из файла
        /// </summary>
        /// <param name="FileName">Имя файла</param>
        /// <returns>Строка</returns>

        public static string ReadStringFromFile(string FileName)
        {
            // Makes one attempt with no delay, so any failure to open throws at once.
            return ReadStringFromFile(FileName, 1, 1, 1);
        }

        /// <summary>
        /// Чтение из файла с попытками
        /// </summary>
        /// <param name="FileName">Имя файла</param>
        /// <param name="MaxAttempts">Максимальная кол-во попыток чтения</param>
        /// <param name="DelayMs">Задержка между попытками, если они не последние</param>
        /// <param name="DelayMsLastAttempt">Задержка перед ПОСЛЕДНЕЙ попыткой</param>
        /// <returns>Считываемая строка</returns>
        public static string ReadStringFromFile(string FileName, int MaxAttempts, int DelayMs, int DelayMsLastAttempt)
        {
            string ret = "";
            string stage = "";
            TextReader tex = null;
            try
            {
                stage = "Opening file for reading " + FileName;

                //Open and read
                 bool Opened = false;
                // Attempts are numbered 1 to MaxAttempts. After failed attempt i, the wait is
                // DelayMsLastAttempt if the next attempt is the final one, and DelayMs otherwise.
                // For example, with 3 attempts, DelayMs 100 and DelayMsLastAttempt 500: attempt 1
                // fails, wait 100; attempt 2 fails, wait 500; attempt 3 runs, and if it fails its
                // exception is thrown.
                for (int i = 1; i <= MaxAttempts; i++)
                {
                    stage = string.Format("Opening file for reading (attempt #{0} of {1}): {2}", i, MaxAttempts, FileName);
                    try
                    {
                        tex = new StreamReader(FileName);
                        Opened = true;
                        break;
                    }
                    catch (Exception exc)
                    {
                        if (i < MaxAttempts)
                            System.Threading.Thread.Sleep((i == MaxAttempts - 1) ? DelayMsLastAttempt : DelayMs);
                        else
                            throw new Exception(string.Format("Error {0} - {1}", stage, exc.ToString()), exc);//throw the last exception
                    }
                }
                // Reached only when MaxAttempts is 0 or less, because otherwise the loop either
                // opened the file or threw.
                if (tex == null || !Opened)
                {
                    string msg = string.Format("Error {0}", stage);
                    throw new Exception(msg);
                }
                 stage = string.Format("Reading from file {0}", FileName);
                StringBuilder result = new StringBuilder();
                string aLine;
                // Lines are rejoined with AppendLine. A non-empty result therefore always ends in
                // Environment.NewLine, whatever line endings the file used, and an empty file
                // gives "".
                while ((aLine = tex.ReadLine()) != null)
                {
                    result.AppendLine(aLine);
                }
                ret = result.ToString();
            }
            catch (Exception exc)
            {
                string msg = string.Format("Error {0}: {1}",  stage, exc.ToString());
                // This also wraps exceptions thrown above, so an open failure ends up with two
                // nested "Error …" prefixes.
                throw new Exception(msg, exc);
            }
            finally
            {
                if (tex != null) tex.Close();
            }
            return ret;
        }
    }
}
