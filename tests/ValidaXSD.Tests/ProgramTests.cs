/*
 * End-to-end tests that run ValidaXSD as a separate dotnet process and check its console output,
 * its ValidaXSD.log and its res.xml result file. An xUnit class fixture starts the Python stub
 * server once for all tests in the class. Each test instance gets its own temp working directory.
 * Valida writes the XML there, Ejecuta runs the program with http_proxy pointed at the stub and
 * returns stdout, and Lee reads back files the program wrote.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace ValidaXSD.Tests {
    // Arranca stubs/sitio_sat.py (el sustituto del sitio del SAT) una vez para todas las pruebas.
    public class SitioSat : IDisposable {
        /// <summary>
        /// Static, so the search for the repository root runs once; both the fixture and the tests
        /// build paths from it.
        /// </summary>
        public static readonly string Raiz = BuscaRaiz(AppContext.BaseDirectory);
        public readonly string Proxy;
        readonly Process proceso;

        /// <summary>
        /// Recurses upward from the test output directory. Trimming the trailing '/' matters
        /// because GetDirectoryName("/a/b/") returns "/a/b", which is the same directory, not its
        /// parent.
        /// </summary>
        static string BuscaRaiz(string dir) =>
            File.Exists(Path.Combine(dir, "stubs", "sitio_sat.py")) ? dir : BuscaRaiz(Path.GetDirectoryName(dir.TrimEnd('/')));

        public SitioSat() {
            // Binding port 0 lets the OS pick a free port. The listener is stopped so the stub can
            // bind that port itself.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int puerto = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            proceso = Process.Start("python3", [Path.Combine(Raiz, "stubs", "sitio_sat.py"), puerto.ToString()]);
            Proxy = "http://127.0.0.1:" + puerto;
            // Polls up to 100 times at 100 ms intervals, about 10 seconds, until a connection
            // succeeds. If none does, the constructor still returns without error.
            for (int i = 0; i < 100; i++) {
                try { new TcpClient("127.0.0.1", puerto).Dispose(); return; } catch (SocketException) { Thread.Sleep(100); }
            }
        }

        /// <summary>
        /// Waiting for exit ensures the stub and its port are released before the run ends.
        /// </summary>
        public void Dispose() { proceso.Kill(); proceso.WaitForExit(); }
    }

    public class ProgramTests : IClassFixture<SitioSat> {
        readonly SitioSat sitio;
        /// <summary>
        /// xUnit creates a new class instance per test, so each test starts in an empty directory
        /// with no leftover log or result.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("ValidaXSD").FullName;
        readonly string cfdi = File.ReadAllText(Path.Combine(SitioSat.Raiz, "tests", "ValidaXSD.Tests", "cfdi.xml"));

        public ProgramTests(SitioSat sitio) { this.sitio = sitio; }

        // Ejecuta el programa como sus usuarios: un proceso propio en un directorio de trabajo nuevo.
        string Ejecuta(params string[] args) {
            var psi = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "ValidaXSD.dll"), .. args]) {
                WorkingDirectory = dir, RedirectStandardOutput = true };
            // Routes the program's HTTP requests to the stub instead of the real site.
            psi.Environment["http_proxy"] = sitio.Proxy;
            using var p = Process.Start(psi);
            // Stdout is drained before WaitForExit, so a full pipe buffer cannot block the child
            // forever.
            string salida = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return salida;
        }

        string Lee(string archivo) => File.ReadAllText(Path.Combine(dir, archivo));

        /// <summary>
        /// Writes to the same cfdi.xml and res.xml on each call, so a later call within one test
        /// overwrites the earlier result.
        /// </summary>
        string Valida(string xml, params string[] extra) {
            File.WriteAllText(Path.Combine(dir, "cfdi.xml"), xml);
            return Ejecuta([ "-xml", "cfdi.xml", "-result", "res.xml", .. extra ]);
        }

        [Fact]
        public void SinArgumentosMuestraLaAyudaYLaRegistra() {
            Assert.Contains("Sintaxis: ValidaXSD.exe", Ejecuta());
            Assert.Contains("Sintaxis: ValidaXSD.exe", Lee("ValidaXSD.log"));
        }

        [Fact]
        public void ParametroIncorrectoSeRegistraYNoValida() {
            Assert.DoesNotContain("El documento", Ejecuta("-xml", "x.xml", "-foo"));
            Assert.Contains("ERROR: Parámetro incorrecto -foo", Lee("ValidaXSD.log"));
        }

        [Fact]
        public void SchemaLocationValido() {
            Assert.Contains("es válido", Valida(cfdi));
            Assert.Contains("status=\"0\"", Lee("res.xml"));
        }

        [Fact]
        public void SchemaLocationInvalido() {
            // The &amp; entity parses to a plain '&', so the message in res.xml shows 'mil&uno'
            // unescaped.
            string salida = Valida(cfdi.Replace("total=\"1160.00\"", "total=\"mil&amp;uno\""));
            Assert.Contains("es INVÁLIDO", salida);
            Assert.Contains("Error  : The 'total' attribute is invalid", salida);
            Assert.Contains("Error  : The 'total' attribute is invalid", Lee("ValidaXSD.log"));
            var res = XDocument.Parse(Lee("res.xml")).Root;
            Assert.Equal("-1", res.Attribute("status").Value);
            Assert.Contains("'mil&uno'", res.Element("Mensaje").Value);
        }

        [Fact]
        public void DocumentoMalformadoOInexistenteEsInvalido() {
            Assert.Contains("Error  : Unexpected end of file", Valida("<cfdi:Comprobante"));
            Assert.Contains("status=\"-1\"", Lee("res.xml"));
            // Runs without -result, so only stdout and the log are checked for the missing file.
            Assert.Contains("Error  : Could not find file", Ejecuta("-xml", "noexiste.xml"));
            Assert.Contains("noexiste.xml es INVÁLIDO", Lee("ValidaXSD.log"));
        }

        [Fact]
        public void NamespaceSinEsquemaDaWarning() {
            string salida = Valida(cfdi.Replace("xmlns:cfdi=\"http://www.sat.gob.mx/cfd/3\"", "xmlns:cfdi=\"urn:otro\""));
            Assert.Contains("es INVÁLIDO", salida);
            Assert.Contains("Warning: Could not find schema information for the element 'urn:otro:Comprobante'", salida);
        }

        [Fact]
        public void UnsolvedNamespacesUsaLosEsquemasDelSat() {
            // Removes schemaLocation so no schema is declared. The -unsolved_namespaces flag must
            // then supply the schemas for the document to validate.
            string sinLocation = Regex.Replace(cfdi, " xsi:schemaLocation=\"[^\"]*\"", "");
            Assert.Contains("es válido", Valida(sinLocation, "-unsolved_namespaces"));
            string salida = Valida(sinLocation.Replace("UUID=\"6F8A", "UUID=\"XF8A"), "-unsolved_namespaces");
            Assert.Contains("es INVÁLIDO", salida);
            Assert.Contains("Error  : The 'UUID' attribute is invalid", salida);
        }
    }
}
