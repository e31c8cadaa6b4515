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
            Directory.Delete(folder, true);
        }

        private void Run(params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Program.dll"));
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            using (Process process = Process.Start(info))
            {
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }
        }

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
            string pdf = WritePdf("factura.pdf", "Emisor CUIT 30712345674\nCliente 20-12345678-9\nOtro 27 23456789 4", "CUIT 30712345674");
            Run(pdf, Path.Combine(folder, "salida"));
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
            Assert.Equal("0", Read("salida.log").Trim());
        }
    }
}
