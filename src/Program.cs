/*
 * Validates one XML file against XML Schemas and reports the outcome on the console, optionally in
 * a small XML result file, and in an appended log. Main parses the arguments, builds
 * XmlReaderSettings in one of two modes, and reads the whole document. Every validation message
 * arrives through ValidationCallBack, which appends to shared static state that Main reads once
 * the read ends. EscribeLog and CreaXMLRespuesta are the output sinks, and the latter writes
 * nothing when no result path was given.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;

namespace ValidaXSD {
    class Program {
        /// <summary>
        /// Shared by Main and ValidationCallBack and never reset, so one process handles exactly
        /// one validation. It becomes false on any callback event or on a caught read exception.
        /// </summary>
        static bool isValid = true;
        /// <summary>
        /// Set by the -unsolved_namespaces switch and read only when settings are built.
        /// </summary>
        static bool lOmitirNamespacesXML = false;
        /// <summary>
        /// Accumulates one "Warning: " or "Error  : " line per event, each ending in a newline, so
        /// it stays empty while isValid is true.
        /// </summary>
        static string sErrores = "";

        public static void Main(string[] args) {
            string result = null;
            string xml = null;            
            string cAyuda = @"Sintaxis: ValidaXSD.exe [-xml <xml-file>] [-result <xml-result-file>]
						
			Ejemplo:  ValidaXSD.exe
			Muestra esta ayuda.
			
			Ejemplo 2: ValidaXSD.exe -xml c:\carpeta\cfdi.xml -result c:\resultado\res.xml
			Esto valida el archivo cfdi.xml y pone el resultado en el archivo res.xml";
            
            // Any call with fewer than two arguments only logs and prints the help text, so
            // "-unsolved_namespaces" on its own never validates anything.
            if (args.Length == 0 || args.Length < 2 ) {                
                EscribeLog(cAyuda);
                Console.WriteLine(cAyuda);
                return;
            }
            
            // Options may come in any order, and a repeated -xml or -result keeps its last value.
            for (int i = 0; i < args.Length; i++) {
                switch (args[i]) {
                    // The guard and ++i consume the following argument as the value. A trailing
                    // "-xml" with no value fails the guard and falls through to default.
                    case "-xml" when i + 1 < args.Length:
                        xml = args[++i];
                        break;

                    case "-result" when i + 1 < args.Length:
                        result = args[++i];
                        break;
                   
                    case "-unsolved_namespaces":
                        lOmitirNamespacesXML = true;
                        break;

                    // An unknown or valueless option stops the program after writing only to the
                    // log, with no console output and no result file.
                    default:
                        EscribeLog("ERROR: Parámetro incorrecto "+ args[i]);
                        return;
                }
            }                
               
            #region Atiende validación
            // Without -xml, for example "-result r.xml" alone, the program ends silently and
            // writes no result file.
            if (xml != null) {

                XmlReaderSettings settings = new XmlReaderSettings();
                // With the switch, validation uses only the fixed namespace-to-schema pairs below
                // and ignores any schemaLocation hints in the document. Without it, the schemas
                // come from the document's own hints.
                if (lOmitirNamespacesXML) {
                    
                    // Add loads and compiles each schema from its location at the moment of the
                    // call. This happens before the try block below, so a failure here is not
                    // caught by its filter.
                    XmlSchemaSet xmlSchema = new XmlSchemaSet();
                    xmlSchema.Add("http://www.sat.gob.mx/cfd/3", "http://www.sat.gob.mx/sitio_internet/cfd/3/cfdv32.xsd");
                    xmlSchema.Add("http://www.sat.gob.mx/TimbreFiscalDigital", "http://www.sat.gob.mx/sitio_internet/timbrefiscaldigital/TimbreFiscalDigital.xsd");
                    xmlSchema.Add("http://www.sat.gob.mx/EstadoDeCuentaCombustible", "http://www.sat.gob.mx/sitio_internet/cfd/EstadoDeCuentaCombustible/ecc11.xsd");
                    xmlSchema.Add("http://www.sat.gob.mx/donat", "http://www.sat.gob.mx/sitio_internet/cfd/donat/donat11.xsd");
                    xmlSchema.Add("http://www.sat.gob.mx/divisas", "http://www.sat.gob.mx/sitio_internet/cfd/divisas/Divisas.xsd");
                    xmlSchema.Add("http://www.sat.gob.mx/implocal", "http://www.sat.gob.mx/sitio_internet/cfd/implocal/implocal.xsd");
                    xmlSchema.Add("http://www.sat.gob.mx/leyendasFiscales", "http://www.sat.gob.mx/sitio_internet/cfd/leyendasFiscales/leyendasFisc.xsd");
                    xmlSchema.Add("http://www.sat.gob.mx/pfic", "http://www.sat.gob.mx/sitio_internet/cfd/pfic/pfic.xsd");
                    xmlSchema.Add("http://www.sat.gob.mx/TuristaPasajeroExtranjero", "http://www.sat.gob.mx/sitio_internet/cfd/TuristaPasajeroExtranjero/TuristaPasajeroExtranjero.xsd");
                    xmlSchema.Add("http://www.sat.gob.mx/spei", "http://www.sat.gob.mx/sitio_internet/cfd/spei/spei.xsd");
                    xmlSchema.Add("http://www.sat.gob.mx/detallista", "http://www.sat.gob.mx/sitio_internet/cfd/detallista/detallista.xsd");
                    xmlSchema.Add("http://www.sat.gob.mx/registrofiscal", "http://www.sat.gob.mx/sitio_internet/cfd/cfdiregistrofiscal/cfdiregistrofiscal.xsd");
                    xmlSchema.Add("http://www.sat.gob.mx/nomina", "http://www.sat.gob.mx/sitio_internet/cfd/nomina/nomina11.xsd");
                    xmlSchema.Add("http://www.sat.gob.mx/pagoenespecie", "http://www.sat.gob.mx/sitio_internet/cfd/pagoenespecie/pagoenespecie.xsd");
                    xmlSchema.Add("http://www.sat.gob.mx/valesdedespensa", "http://www.sat.gob.mx/sitio_internet/cfd/valesdedespensa/valesdedespensa.xsd");
                    xmlSchema.Add("http://www.sat.gob.mx/consumodecombustibles", "http://www.sat.gob.mx/sitio_internet/cfd/consumodecombustibles/consumodecombustibles.xsd");
                    xmlSchema.Add("http://www.sat.gob.mx/aerolineas", "http://www.sat.gob.mx/sitio_internet/cfd/aerolineas/aerolineas.xsd");
                    xmlSchema.Add("http://www.sat.gob.mx/notariospublicos", "http://www.sat.gob.mx/sitio_internet/cfd/notariospublicos/notariospublicos.xsd");
                    xmlSchema.Add("http://www.sat.gob.mx/vehiculousado", "http://www.sat.gob.mx/sitio_internet/cfd/vehiculousado/vehiculousado.xsd");
                    xmlSchema.Add("http://www.sat.gob.mx/servicioparcialconstruccion", "http://www.sat.gob.mx/sitio_internet/cfd/servicioparcialconstruccion/servicioparcialconstruccion.xsd");
                    xmlSchema.Add("http://www.sat.gob.mx/renovacionysustitucionvehiculos", "http://www.sat.gob.mx/sitio_internet/cfd/renovacionysustitucionvehiculos/renovacionysustitucionvehiculos.xsd");
                    xmlSchema.Add("http://www.sat.gob.mx/certificadodestruccion", "http://www.sat.gob.mx/sitio_internet/cfd/certificadodestruccion/certificadodedestruccion.xsd");                    
                    xmlSchema.Add("http://www.sat.gob.mx/arteantiguedades", "http://www.sat.gob.mx/sitio_internet/cfd/arteantiguedades/obrasarteantiguedades.xsd");
                    xmlSchema.Add("http://www.sat.gob.mx/ine", "http://www.sat.gob.mx/informacion_fiscal/factura_electronica/Documents/Complementoscfdi/ine10.xsd");
                    xmlSchema.Add("http://www.sat.gob.mx/ComercioExterior", "http://www.sat.gob.mx/informacion_fiscal/factura_electronica/Documents/ComercioExterior10.xsd");
                    xmlSchema.Add("http://www.sat.gob.mx/iedu", "http://www.sat.gob.mx/sitio_internet/cfd/iedu/iedu.xsd");
                    xmlSchema.Add("http://www.sat.gob.mx/ventavehiculos", "http://www.sat.gob.mx/sitio_internet/cfd/ventavehiculos/ventavehiculos11.xsd");
                    xmlSchema.Add("http://www.sat.gob.mx/terceros", "http://www.sat.gob.mx/sitio_internet/cfd/terceros/terceros11.xsd");
                    xmlSchema.Add("http://www.sat.gob.mx/acreditamiento", "http://www.sat.gob.mx/sitio_internet/cfd/acreditamiento/AcreditamientoIEPS10.xsd");
                    // Only ValidationType changes here, so the default ValidationFlags stay in
                    // place, and warnings are not reported in this mode.
                    settings.ValidationType = ValidationType.Schema;
                    settings.Schemas = xmlSchema;
                    
                } else {

                    // Comments, processing instructions and insignificant whitespace are skipped
                    // in this mode only.
                    settings.IgnoreComments = true;
                    settings.IgnoreProcessingInstructions = true;
                    settings.IgnoreWhitespace = true;
                    settings.ValidationType = ValidationType.Schema;
                    settings.ValidationFlags |= System.Xml.Schema.XmlSchemaValidationFlags.ProcessInlineSchema;
                    settings.ValidationFlags |= System.Xml.Schema.XmlSchemaValidationFlags.ReportValidationWarnings;
                    // ProcessSchemaLocation makes the reader load the schemas named in the
                    // document's schemaLocation attributes, and the XmlUrlResolver fetches them.
                    settings.ValidationFlags |= System.Xml.Schema.XmlSchemaValidationFlags.ProcessSchemaLocation;
                    settings.XmlResolver = new XmlUrlResolver();
                }
                // With a handler attached, schema violations come back as callbacks and are not
                // thrown, so validation goes on after the first problem.
                settings.ValidationEventHandler += new System.Xml.Schema.ValidationEventHandler(ValidationCallBack);

                try {
                    using (XmlReader xmlr = XmlReader.Create(xml, settings)) {
                        // The loop body is empty because reading through to the end is what drives
                        // validation. Each problem shows up only through the handler.
                        while (xmlr.Read()) {
                        }
                    }
                } catch (Exception ex) when (ex is XmlException || ex is IOException) {
                    isValid = false;
                    sErrores += "Error  : " + ex.Message + "\n";
                }

                // Here sErrores is always empty, so the valid message has nothing appended. For
                // example, one schema warning already sends the document down the INVÁLIDO branch.
                if (isValid) {
                    Console.WriteLine("El documento " + xml + " es válido\n"+ sErrores);
                    // A status of "0" marks a valid document and "-1" an invalid one. Only the
                    // invalid outcome is also written to the log.
                    CreaXMLRespuesta("0", "El documento es válido" + sErrores, result);
                    
                } else {
                    Console.WriteLine("El documento " + xml + " es INVÁLIDO:\n" + sErrores);
                    CreaXMLRespuesta("-1", "El documento es INVÁLIDO:\n" + sErrores, result);
                    EscribeLog("El documento " + xml + " es INVÁLIDO:\n" + sErrores);                    
                }
            }
            #endregion

        }

        private static void ValidationCallBack(object sender, ValidationEventArgs args) {

            // Severity only chooses the prefix. Any event, warning or error, marks the document
            // invalid.
            isValid = false;
            if (args.Severity == XmlSeverityType.Warning) {
                sErrores += "Warning: " + args.Message + "\n";
            } else {
                sErrores += "Error  : " + args.Message+"\n";

            }
        }

        /// <summary>
        /// Genera registro en el archivo de Log
        /// </summary>
        /// <param name="Cadena">Cadena a escribir en el log</param>
        /// <returns>Nada</returns>	    
        public static void EscribeLog(string Cadena) {
            // The relative name puts the log in the current working directory, and File.AppendText
            // creates it if it does not exist.
            using (StreamWriter w = File.AppendText(@"ValidaXSD.log")) {
                // Each entry is a time-and-date line, the trimmed text, and a dashed separator
                // line.
                w.WriteLine("{0} {1}", DateTime.Now.ToLongTimeString(),
                    DateTime.Now.ToLongDateString());
                w.WriteLine("{0}", Cadena.Trim());
                w.WriteLine("-------------------------------");
                w.Flush();
            }
        }

        public static void CreaXMLRespuesta(string tcStatus, string tcMensaje, string tcArchivo) {

            // A null path means -result was not given, and no file is created.
            if (tcArchivo != null) {
                // This StreamWriter overwrites an existing file and writes UTF-8, which matches
                // the encoding in the declaration written next.
                using (StreamWriter w = new StreamWriter(tcArchivo)) {
                    w.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                    w.WriteLine("<ValidaXSD status=\"{0}\">", tcStatus);
                    // SecurityElement.Escape replaces <, >, &, quotes and apostrophes, so schema
                    // messages that contain markup stay well-formed. The newlines between messages
                    // are kept inside the element.
                    w.WriteLine("   <Mensaje>{0}</Mensaje> ", System.Security.SecurityElement.Escape(tcMensaje.Trim()));
                    w.WriteLine("</ValidaXSD>");
                    w.Flush();
                }
            }
        }
    }
}
