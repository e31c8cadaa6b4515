/*
 * These xunit tests start the built program as a separate process and check the files it leaves
 * behind. Xunit creates a new instance for each test, so each test gets its own temporary working
 * folder, which is deleted afterwards. Helpers write small iTextSharp PDFs into that folder, run
 * the program on them, and read back the log files. Merge tests also seed and clean up files in
 * /tmp, where the merged output is expected.
 */
using System;
using System.Diagnostics;
using System.IO;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Xunit;

namespace BrataNor.Tests
{
    // Runs the built program as its own process in a fresh working folder, where its LogPath
    // setting (Program.log) lands.
    public class ProgramTests : IDisposable
    {
        private readonly string folder = Directory.CreateTempSubdirectory("bratanor").FullName;

        public void Dispose()
        {
            // Deletes recursively, so everything the program wrote into the folder goes with it.
            Directory.Delete(folder, true);
        }

        private void Run(params string[] args)
        {
            // Standard output is redirected and fully read before waiting for exit, so a full pipe
            // buffer cannot block the child process.
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true };
            // ArgumentList passes each path as one argument, even if it contains spaces.
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Program.dll"));
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            using (Process process = Process.Start(info))
            {
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }
        }

        /// <summary>
        /// Each string becomes one page, and a new page is started before every page after the
        /// first. For example, ("x.pdf", "A", "B") gives a two-page file. The path is returned.
        /// </summary>
        private string WritePdf(string name, params string[] pages)
        {
            string path = Path.Combine(folder, name);
            Document document = new Document();
            PdfWriter.GetInstance(document, new FileStream(path, FileMode.Create));
            document.Open();
            for (int i = 0; i < pages.Length; i++)
            {
                if (i > 0)
                    document.NewPage();
                document.Add(new Paragraph(pages[i]));
            }
            // Closing the document finishes the file before the program reads it.
            document.Close();
            return path;
        }

        private string Read(string name)
        {
            return File.ReadAllText(Path.Combine(folder, name));
        }

        [Fact]
        public void InvoiceLogListsEachCuitOnceWithoutSeparators()
        {
            string pdf = WritePdf("factura.pdf", "Emisor CUIT 30712345674\nCliente 20-12345678-9\nOtro 27 23456789 4", "CUIT 30712345674\nCAE 71234567890123");
            // The pre-existing line must not survive, which shows the log is rewritten rather than
            // appended.
            File.WriteAllText(Path.Combine(folder, "salida.log"), "0,20111111112\n");
            Run(pdf, Path.Combine(folder, "salida"));
            // CUITs are expected in order of first appearance, with dashes and spaces removed.
            // 20-12345678-9 becomes 20123456789. The repeat of 30712345674 on page two is listed
            // once, and the 14-digit CAE is not listed.
            Assert.Equal("0,30712345674,20123456789,27234567894", Read("salida.log").Trim());
        }

        [Fact]
        public void FileThatIsNotAPdfLogsError88()
        {
            string file = Path.Combine(folder, "texto.pdf");
            File.WriteAllText(file, "no es un PDF");
            Run(file, Path.Combine(folder, "salida"));
            Assert.Contains("Error en PDF Read -- ERROR: 88 " + file, Read("Program.log"));
        }

        [Fact]
        public void MissingFileGivesALogHoldingZero()
        {
            Run(Path.Combine(folder, "nada.pdf"), Path.Combine(folder, "salida"));
            // Even with no input file, the log is created and holds only "0".
            Assert.Equal("0", Read("salida.log").Trim());
        }

        [Fact]
        public void MergeJoinsThePagesInOrderOverALongerFileAndDeletesTheSecond()
        {
            string name = "merge" + Guid.NewGuid().ToString("N") + ".pdf";
            // The merged output is expected at /tmp under the first file's name.
            string output = "/tmp/" + name;
            // The old five-page file is seeded there, so the three-page assertion proves it is
            // overwritten rather than extended.
            File.Copy(WritePdf("viejo.pdf", "V1", "V2", "V3", "V4", "V5"), output);
            try
            {
                string first = WritePdf(name, "Uno");
                string second = WritePdf("segundo.pdf", "Dos A", "Dos B");
                Run("merge", first, second);
                using (UglyToad.PdfPig.PdfDocument merged = UglyToad.PdfPig.PdfDocument.Open(output))
                {
                    Assert.Equal(3, merged.NumberOfPages);
                    Assert.Equal("Uno", merged.GetPage(1).Text);
                    Assert.Equal("Dos A", merged.GetPage(2).Text);
                    Assert.Equal("Dos B", merged.GetPage(3).Text);
                }
                Assert.False(File.Exists(second));
                string log = Read("Program.log");
                // The log opens with a dashed separator and ends with the delete message, so the
                // delete is the last logged step.
                Assert.StartsWith("----------------------------------", log);
                Assert.Contains("RECIBIMOS PARAM 1: " + first, log);
                Assert.EndsWith("FIN DE DELETE PARAM 2 : " + second, log.Trim());
            }
            finally
            {
                File.Delete(output);
            }
        }

        [Fact]
        public void MergeOfAFileAlreadyInDocumentsPathKeepsItsPages()
        {
            string output = "/tmp/merge" + Guid.NewGuid().ToString("N") + ".pdf";
            File.Copy(WritePdf("uno.pdf", "Uno A", "Uno B"), output);
            try
            {
                // Here the first argument is the /tmp output itself, so its own two pages must
                // lead the result.
                Run("merge", output, WritePdf("segundo.pdf", "Dos"));
                using (UglyToad.PdfPig.PdfDocument merged = UglyToad.PdfPig.PdfDocument.Open(output))
                {
                    Assert.Equal(3, merged.NumberOfPages);
                    Assert.Equal("Uno B", merged.GetPage(2).Text);
                    Assert.Equal("Dos", merged.GetPage(3).Text);
                }
            }
            finally
            {
                File.Delete(output);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void MergeWithAFileThatIsNotAPdfLogsError99AndKeepsTheSecond(bool firstBroken)
        {
            string name = "merge" + Guid.NewGuid().ToString("N") + ".pdf";
            // The theory covers both orders: the broken file is the first argument or the second.
            File.WriteAllText(Path.Combine(folder, firstBroken ? name : "segundo.pdf"), "no es un PDF");
            WritePdf(firstBroken ? "segundo.pdf" : name, "Uno");
            try
            {
                Run("merge", Path.Combine(folder, name), Path.Combine(folder, "segundo.pdf"));
                Assert.Contains("Error en PDF Merge -- ERROR: 99", Read("Program.log"));
                // A failed merge must leave the second file in place.
                Assert.True(File.Exists(Path.Combine(folder, "segundo.pdf")));
            }
            finally
            {
                // File.Delete does not throw if the file was never created.
                File.Delete("/tmp/" + name);
            }
        }
    }
}
