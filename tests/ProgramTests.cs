/*
 * Runs the built SoapValidator program as a child process and checks what it prints to standard
 * output and its exit code. Each test writes its message, schema and WSDL files into a fresh
 * temporary folder. Run starts the program with that folder as its working directory, so the
 * relative file names the tests pass are found there. The tests expect exit code 0 for a valid
 * message, 1 for a failed validation or the usage text, and 2 for errors such as an unreadable
 * schema or a missing file.
 */
using System;
using System.Diagnostics;
using System.IO;

using Xunit;

namespace SoapValidator.Tests
{
    /// <summary>
    /// Each test starts the built program as users do, in a temp folder that holds its files.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Item must come before Qty, and Qty must be an int. ShortOrder omits Qty, so it fails
        /// only when this schema is loaded, while FullOrder passes.
        /// </summary>
        private const string ShopSchema =
            "<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema' targetNamespace='urn:shop' elementFormDefault='qualified'>" +
            "<xs:element name='GetPrice'><xs:complexType><xs:sequence>" +
            "<xs:element name='Item' type='xs:string'/><xs:element name='Qty' type='xs:int'/>" +
            "</xs:sequence></xs:complexType></xs:element></xs:schema>";

        private const string ShortOrder = "<m:GetPrice xmlns:m='urn:shop'><m:Item>Apple</m:Item></m:GetPrice>";

        private const string FullOrder = "<m:GetPrice xmlns:m='urn:shop'><m:Item>Apple</m:Item><m:Qty>2</m:Qty></m:GetPrice>";

        /// <summary>
        /// Made again for each test, because xUnit builds a new class instance for every test.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("SoapValidatorTests").FullName;

        public void Dispose()
        {
            // The delete is recursive, so the files each test wrote are removed with the folder.
            Directory.Delete(folder, true);
        }

        private static string Envelope(string body, string attributes = "")
        {
            return "<soap:Envelope xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/' " + attributes + ">\n" +
                body + "\n</soap:Envelope>";
        }

        private string Write(string name, string text)
        {
            File.WriteAllText(Path.Combine(folder, name), text);
            // Only the bare name is returned, and the program resolves it against its working
            // directory, which is the folder.
            return name;
        }

        private (string Output, int ExitCode) Run(string input, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet");
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SoapValidator.dll"));
            foreach (string arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            info.WorkingDirectory = folder;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;

            using (Process process = Process.Start(info))
            {
                process.StandardInput.Write(input);
                // Closing standard input marks the end of the input, so a program reading the
                // message from "-" can finish.
                process.StandardInput.Close();
                // Output is read to the end before waiting, so a full pipe cannot stall the child
                // while the test waits for it to exit. Standard error is not redirected, so only
                // standard output is compared.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (output, process.ExitCode);
            }
        }

        [Fact]
        public void MessageFileIsCheckedAgainstTheEnvelopeSchema()
        {
            string valid = Write("msg.xml", Envelope("<soap:Body>" + ShortOrder + "</soap:Body>"));
            Assert.Equal(("msg.xml is valid XML\n", 0), Run("", valid));

            string noBody = Write("nobody.xml", Envelope(""));
            (string output, int exitCode) = Run("", noBody);
            Assert.Equal(1, exitCode);
            Assert.StartsWith("nobody.xml(3,3): XmlSchemaValidationException: The element 'Envelope'", output);

            string header = "<soap:Header><h:T xmlns:h='urn:h' soap:mustUnderstand='true'/></soap:Header><soap:Body/>";
            // A header entry marked soap:mustUnderstand='true' is expected to fail the check.
            Assert.Equal(1, Run("", Write("mu.xml", Envelope(header))).ExitCode);
        }

        [Fact]
        public void MessageIsReadFromStandardInput()
        {
            Assert.Equal(("- is valid XML\n", 0), Run(Envelope("<soap:Body/>"), "-"));
        }

        [Fact]
        public void ExtraSchemasApplyAndTheirProblemsAreReported()
        {
            string message = Write("msg.xml", Envelope("<soap:Body>" + ShortOrder + "</soap:Body>"));

            (string output, int exitCode) = Run("", message, Write("shop.xsd", ShopSchema));
            Assert.Equal(1, exitCode);
            // ShortOrder passed on its own in the first test, so this failure comes from the added
            // schema.
            Assert.Contains("XmlSchemaValidationException: The element 'GetPrice' in namespace 'urn:shop' has incomplete content", output);

            (output, exitCode) = Run("", message, Write("bad.xsd", "<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema'><xs:element"));
            Assert.Equal(2, exitCode);
            // Error reports end their first line in CRLF, unlike the LF after "is valid XML", and
            // these tests pin both.
            Assert.StartsWith("Error: SchemaReadException\r\nbad.xsd(1,", output);
            Assert.Contains("): XmlException: ", output);

            string odd = Write("odd.xsd", "<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema' bogus='1'/>");
            (output, exitCode) = Run("", message, odd);
            Assert.Equal(0, exitCode);
            // An unknown attribute on the schema yields a line prefixed with the schema's name,
            // yet the message still validates and the exit code is 0.
            Assert.StartsWith("odd.xsd: ERROR ", output);
            Assert.EndsWith("msg.xml is valid XML\n", output);
        }

        [Fact]
        public void SchemasEmbeddedInAWsdlApply()
        {
            // The upper-case extension shows that the WSDL is recognised regardless of case.
            string wsdl = Write("shop.WSDL", "<definitions xmlns='http://schemas.xmlsoap.org/wsdl/'><types>" + ShopSchema + "</types></definitions>");

            Assert.Equal(1, Run("", Write("short.xml", Envelope("<soap:Body>" + ShortOrder + "</soap:Body>")), wsdl).ExitCode);
            Assert.Equal(0, Run("", Write("full.xml", Envelope("<soap:Body>" + FullOrder + "</soap:Body>")), wsdl).ExitCode);
        }

        [Fact]
        public void SchemaGivenAsUrlIsFetched()
        {
            // Builds a file URI from the absolute path, so the schema is passed as a URL rather
            // than a name.
            string url = new Uri(Path.Combine(folder, Write("shop.xsd", ShopSchema))).AbsoluteUri;

            Assert.Equal(1, Run("", Write("msg.xml", Envelope("<soap:Body>" + ShortOrder + "</soap:Body>")), url).ExitCode);
        }

        [Fact]
        public void SchemasInlineOrNamedInTheMessageApply()
        {
            string inline =
                "<soap:Body><xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema' targetNamespace='urn:in'>" +
                "<xs:element name='N' type='xs:int'/></xs:schema><i:N xmlns:i='urn:in'>abc</i:N></soap:Body>";
            // The inline schema types N as int, so the text abc fails.
            Assert.Equal(1, Run("", Write("inline.xml", Envelope(inline))).ExitCode);

            Write("shop.xsd", ShopSchema);
            string located = Envelope(
                "<soap:Body>" + ShortOrder + "</soap:Body>",
                "xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xsi:schemaLocation='urn:shop shop.xsd'");
            Assert.Equal(1, Run("", Write("loc.xml", located)).ExitCode);
        }

        [Fact]
        public void UsageIsShownForNoArgumentsOrHelp()
        {
            (string output, int exitCode) = Run("");
            Assert.Equal(1, exitCode);
            Assert.StartsWith("Usage: SoapValidator message", output);
            // "/?" must give exactly the same output and exit code as running with no arguments.
            Assert.Equal((output, 1), Run("", "/?"));
        }

        [Fact]
        public void MissingMessageFileIsAnError()
        {
            (string output, int exitCode) = Run("", "missing.xml");
            Assert.Equal(2, exitCode);
            Assert.StartsWith("Error: FileNotFoundException\r\n", output);
        }
    }
}
