/*
 * Validates one XML message, read from a file or standard input, against an embedded SOAP 1.1
 * envelope schema plus any extra schemas named on the command line. Main hands the arguments to
 * Run, which opens the message and builds reader settings. Their schema set gets the envelope
 * schema first, then each later argument as a URL, a WSDL file whose embedded schemas are pulled
 * out, or a plain schema file. Reading the message to its end drives validation, and the first
 * error stops it. The exit code is 0 for a valid message, 1 for usage or an invalid message, and 2
 * for any other failure, such as an unreadable schema.
 */
using System;
using System.Linq;
using System.IO;

using System.Xml;
using System.Xml.Schema;

namespace SoapValidator
{
    class Program
    {
        // soap schema file data. 
        // Note that in this file, namespace is reverted to SOAP 1.1, mustUnderstand is forced to 0/1

        private class SchemaReadException : ApplicationException
        {
            /// <summary>
            /// Builds its message with GetXmlErrorMessage, as path(line,col): InnerType: text, so
            /// the generic handler in Run shows where in the schema file parsing failed instead of
            /// only the inner text.
            /// </summary>
            public SchemaReadException(XmlReader reader , string path, Exception inner) : 
                base(GetXmlErrorMessage(reader, path, inner), inner)
            {
            }
        }

        /// <summary>
        /// Attributes use single quotes so the verbatim string needs no doubled quotes. The schema
        /// requires Body, makes Header optional, and lets only elements from other namespaces
        /// follow Body; the pattern facet means the lexical forms true and false fail for
        /// mustUnderstand.
        /// </summary>
        private const string SoapSchemaXml = @"<?xml version='1.0' encoding='UTF-8' ?>

<!-- Schema for the SOAP/1.1 envelope

Portions © 2001 DevelopMentor. 
© 2001 W3C (Massachusetts Institute of Technology, Institut National de Recherche en Informatique et en Automatique, Keio University). All Rights Reserved.  
 
This document is governed by the W3C Software License [1] as described in the FAQ [2].
[1] http://www.w3.org/Consortium/Legal/copyright-software-19980720
[2] http://www.w3.org/Consortium/Legal/IPR-FAQ-20000620.html#DTD 
By obtaining, using and/or copying this work, you (the licensee) agree that you have read, understood, and will comply with the following terms and conditions:

Permission to use, copy, modify, and distribute this software and its documentation, with or without modification,  for any purpose and without fee or royalty is hereby granted, provided that you include the following on ALL copies of the software and documentation or portions thereof, including modifications, that you make:

1.  The full text of this NOTICE in a location viewable to users of the redistributed or derivative work. 

2.  Any pre-existing intellectual property disclaimers, notices, or terms and conditions. If none exist, a short notice of the following form (hypertext is preferred, text is permitted) should be used within the body of any redistributed or derivative code: 'Copyright © 2001 World Wide Web Consortium, (Massachusetts Institute of Technology, Institut National de Recherche en Informatique et en Automatique, Keio University). All Rights Reserved. http://www.w3.org/Consortium/Legal/' 

3.  Notice of any changes or modifications to the W3C files, including the date changes were made. (We recommend you provide URIs to the location from which the code is derived.)   

Original W3C files; http://www.w3.org/2001/06/soap-envelope
Changes made: 
     - reverted namespace to http://schemas.xmlsoap.org/soap/envelope/
     - reverted mustUnderstand to only allow 0 and 1 as lexical values
	 - made encodingStyle a global attribute 20020825
	 - removed default value from mustUnderstand attribute declaration

THIS SOFTWARE AND DOCUMENTATION IS PROVIDED 'AS IS,' AND COPYRIGHT HOLDERS MAKE NO REPRESENTATIONS OR WARRANTIES, EXPRESS OR IMPLIED, INCLUDING BUT NOT LIMITED TO, WARRANTIES OF MERCHANTABILITY OR FITNESS FOR ANY PARTICULAR PURPOSE OR THAT THE USE OF THE SOFTWARE OR DOCUMENTATION WILL NOT INFRINGE ANY THIRD PARTY PATENTS, COPYRIGHTS, TRADEMARKS OR OTHER RIGHTS.

COPYRIGHT HOLDERS WILL NOT BE LIABLE FOR ANY DIRECT, INDIRECT, SPECIAL OR CONSEQUENTIAL DAMAGES ARISING OUT OF ANY USE OF THE SOFTWARE OR DOCUMENTATION.

The name and trademarks of copyright holders may NOT be used in advertising or publicity pertaining to the software without specific, written prior permission. Title to copyright in this software and any associated documentation will at all times remain with copyright holders.

-->
<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema'
           xmlns:tns='http://schemas.xmlsoap.org/soap/envelope/'
           targetNamespace='http://schemas.xmlsoap.org/soap/envelope/' >

     
  <!-- Envelope, header and body -->
  <xs:element name='Envelope' type='tns:Envelope' />
  <xs:complexType name='Envelope' >
    <xs:sequence>
      <xs:element ref='tns:Header' minOccurs='0' />
      <xs:element ref='tns:Body' minOccurs='1' />
      <xs:any namespace='##other' minOccurs='0' maxOccurs='unbounded' processContents='lax' />
    </xs:sequence>
    <xs:anyAttribute namespace='##other' processContents='lax' />
  </xs:complexType>

  <xs:element name='Header' type='tns:Header' />
  <xs:complexType name='Header' >
    <xs:sequence>
      <xs:any namespace='##other' minOccurs='0' maxOccurs='unbounded' processContents='lax' />
    </xs:sequence>
    <xs:anyAttribute namespace='##other' processContents='lax' />
  </xs:complexType>
  
  <xs:element name='Body' type='tns:Body' />
  <xs:complexType name='Body' >
    <xs:sequence>
      <xs:any namespace='##any' minOccurs='0' maxOccurs='unbounded' processContents='lax' />
    </xs:sequence>
    <xs:anyAttribute namespace='##any' processContents='lax' >
	  <xs:annotation>
	    <xs:documentation>
		  Prose in the spec does not specify that attributes are allowed on the Body element
		</xs:documentation>
	  </xs:annotation>
	</xs:anyAttribute>
  </xs:complexType>

       
  <!-- Global Attributes.  The following attributes are intended to be usable via qualified attribute names on any complex type referencing them.  -->
  <xs:attribute name='mustUnderstand' >	
     <xs:simpleType>
     <xs:restriction base='xs:boolean'>
	   <xs:pattern value='0|1' />
	 </xs:restriction>
   </xs:simpleType>
  </xs:attribute>
  <xs:attribute name='actor' type='xs:anyURI' />

  <xs:simpleType name='encodingStyle' >
    <xs:annotation>
	  <xs:documentation>
	    'encodingStyle' indicates any canonicalization conventions followed in the contents of the containing element.  For example, the value 'http://schemas.xmlsoap.org/soap/encoding/' indicates the pattern described in SOAP specification
	  </xs:documentation>
	</xs:annotation>
    <xs:list itemType='xs:anyURI' />
  </xs:simpleType>

  <xs:attribute name='encodingStyle' type='tns:encodingStyle' />
  <xs:attributeGroup name='encodingStyle' >
    <xs:attribute ref='tns:encodingStyle' />
  </xs:attributeGroup>

  <xs:element name='Fault' type='tns:Fault' />
  <xs:complexType name='Fault' final='extension' >
    <xs:annotation>
	  <xs:documentation>
	    Fault reporting structure
	  </xs:documentation>
	</xs:annotation>
    <xs:sequence>
      <xs:element name='faultcode' type='xs:QName' />
      <xs:element name='faultstring' type='xs:string' />
      <xs:element name='faultactor' type='xs:anyURI' minOccurs='0' />
      <xs:element name='detail' type='tns:detail' minOccurs='0' />      
    </xs:sequence>
  </xs:complexType>

  <xs:complexType name='detail'>
    <xs:sequence>
      <xs:any namespace='##any' minOccurs='0' maxOccurs='unbounded' processContents='lax' />
    </xs:sequence>
    <xs:anyAttribute namespace='##any' processContents='lax' /> 
  </xs:complexType>

</xs:schema>";

        /// <summary>
        /// Run's result becomes the process exit code.
        /// </summary>
        static int Main(string[] args)
        {
            return new Program().Run(args);
        }

        private int Run(string[] args)
        {
            try
            {
                // Usage counts as a failure, exit code 1, so scripts do not mistake it for a valid
                // message.
                if (IsUsageWanted(args))
                {
                    Usage();
                    return 1;
                }

                string inputPath = GetInputPath(args);

                // The message is opened first, so a missing message file is reported before any
                // extra schema is read. Its own using closes it even when a schema fails to load.
                using (TextReader inputReader = GetInputStream(inputPath))
                using (XmlReader xmlReader = XmlReader.Create(inputReader, GetXmlReaderSettings(args)))
                {
                    // Only the read loop is guarded here. The settings have no validation handler,
                    // so the first schema or syntax error throws out of Read and is reported
                    // against the message at the reader's position, e.g. msg.xml(4,6):
                    // XmlSchemaValidationException: text, with exit code 1. Failures while
                    // building the settings happen before this try and reach the outer catch
                    // instead.
                    try
                    {
                        while (xmlReader.Read()) ;
                    }
                    catch (Exception xmlException)
                    {
                        Console.WriteLine(GetXmlErrorMessage(xmlReader, inputPath , xmlException));
                        return 1;
                    }
                }

                // Reached only when Read got to the end of the message without throwing.
                Console.WriteLine("{0} is valid XML" , inputPath);
                return 0;
            }
            catch (Exception ex)
            {
                // Missing files, SchemaReadException and schema set errors end here, printed as
                // the exception type name and message, with exit code 2.
                Console.WriteLine("Error: {0}\r\n{1}" , ex.GetType().Name , ex.Message);
                return 2;
            }
        }

        private static bool IsUsageWanted(string[] args)
        {
            // "/?" is recognised only as the first argument; anywhere else it would be taken as a
            // schema location.
            return args.Length == 0 || args[0] == "/?";
        }

        private static void Usage()
        {
            Console.WriteLine("Usage: SoapValidator message wsdl xsd1 xsd2 ...");
            Console.WriteLine("       SoapValidator - wsdl xsd1 xsd2 ...");
            Console.WriteLine();
            Console.WriteLine("The second form reands standard input");
        }

        private static string GetXmlErrorMessage(XmlReader xmlReader , string filePath , Exception ex)
        {
            return string.Format(
                "{0}{1}: {2}: {3}",
                filePath,
                GetLineInfo(xmlReader as IXmlLineInfo) ,
                ex.GetType().Name ,
                ex.Message );
        }

        /// <summary>
        /// A reader that does not offer line information casts to null, and one that offers it but
        /// has none returns false; both give an empty string.
        /// </summary>
        private static string GetLineInfo(IXmlLineInfo info)
        {
            if (info == null)
                return string.Empty;

            if (!info.HasLineInfo())
                return string.Empty;

            return string.Format(
                "({0},{1})",
                info.LineNumber,
                info.LinePosition);
        }

        private XmlReaderSettings GetXmlReaderSettings(string[] args)
        {
            XmlReaderSettings settings = new XmlReaderSettings();

            // Schema validation makes Read check the message against settings.Schemas. The inline
            // and schemaLocation flags also let the message bring in schemas of its own.
            settings.ValidationType = ValidationType.Schema;

            settings.ValidationFlags =
                XmlSchemaValidationFlags.ProcessInlineSchema |
                XmlSchemaValidationFlags.ProcessSchemaLocation |
                XmlSchemaValidationFlags.ReportValidationWarnings;

            // The settings have no resolver of their own, and without one xsi:schemaLocation is
            // skipped. A relative location resolves against the working directory.
            settings.XmlResolver = new XmlUrlResolver();

            // Schemas are loaded while the settings are built, so any schema error is raised
            // before the message is read at all.
            AddSchemas(settings.Schemas , args);

            return settings;
        }

        private string GetInputPath(string[] args)
        {
            // Run has already returned for an empty array, so the null result only matters to
            // other callers, and GetInputStream maps it to standard input.
            if (args == null)
                throw new ArgumentNullException();

            if (args.Length == 0)
                return null;

            return args[0];
        }

        private TextReader GetInputStream(string path)
        {
            // "-" selects standard input, matching the second usage form.
            if (path == null || path == "-")
                return Console.In;

            return new StreamReader(path);
        }

        private void AddSchemas(XmlSchemaSet schemas, string[] args)
        {
            if (args == null)
                throw new ArgumentNullException();

            // The envelope schema goes in first; args[0] is the message, so command-line schemas
            // start at index 1.
            AddSoapSchema(schemas);

            for (int i = 1; i < args.Length; i++)
            {
                AddSchema(schemas, args[i]);
            }
        }

        private void AddSoapSchema(XmlSchemaSet schemas)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(SoapSchemaXml);

            // The namespace given must equal the schema's targetNamespace, or XmlSchemaSet rejects
            // it.
            schemas.Add("http://schemas.xmlsoap.org/soap/envelope/", new XmlNodeReader(doc));
        }

        private void AddSchema(XmlSchemaSet schemas, string location)
        {
            // The URL test runs first, so a URL ending in .wsdl is loaded directly as a schema and
            // never parsed as WSDL. Passing null takes the namespace from the schema's own
            // targetNamespace.
            if (IsUrl(location))
            {
                schemas.Add(null , location);
            }
            else if (IsWsdl(location))
            {
                AddWsdl(schemas, location);
            }
            else
            {
                schemas.Add(GetSchemaFromFile(location));
            }
        }

        private static bool IsUrl(string location)
        {
            return location.Contains("://");
        }

        private static bool IsWsdl(string location)
        {
            // Lowercasing first makes the test case-insensitive, so Service.WSDL is handled as
            // WSDL.
            return location.ToLower().EndsWith(".wsdl");
        }

        private XmlSchema GetSchemaFromFile(string path)
        {
            // The reader is created outside the try, so a missing file surfaces unwrapped in Run's
            // outer catch rather than as SchemaReadException.
            using (XmlReader schemaReader = XmlReader.Create(path))
            {
                try
                {
                    // Because a handler is given, schema errors found during Read are printed
                    // through OnValidationEvent and reading goes on; exceptions that still escape,
                    // such as malformed XML, are wrapped with the file and position.
                    return XmlSchema.Read(schemaReader, (sender, args) =>
                    {
                        OnValidationEvent(path, args);
                    });
                }
                catch (Exception ex)
                {
                    throw new SchemaReadException(schemaReader , path, ex);
                }
            }
        }

        private void OnValidationEvent(string file , ValidationEventArgs args)
        {
            // Prints e.g. types.xsd: ERROR text or types.xsd: WARNING text, the severity name
            // upper-cased.
            Console.WriteLine("{0}: {1} {2}", file, args.Severity.ToString().ToUpper(), args.Message);
        }

        private void AddWsdl(XmlSchemaSet schemas , string location)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, loading the WSDL fetches no external DTDs or entities.
            doc.XmlResolver = null;
            doc.Load(location);

            XmlNamespaceManager manager = new XmlNamespaceManager(doc.NameTable);
            // The xsd prefix exists only in this manager; the query matches on the namespace URI,
            // so the WSDL may use any prefix for it.
            manager.AddNamespace("xsd", "http://www.w3.org/2001/XMLSchema");

            // The // query finds schema elements at any depth; a WSDL with none adds nothing and
            // reports nothing.
            XmlNodeList schemaNodes = doc.SelectNodes("//xsd:schema", manager);

            foreach(XmlNode node in schemaNodes)
            {
                using (XmlReader schemaReader = new XmlNodeReader(node))
                {
                    try
                    {
                        // Each schema element is read as a standalone schema, and its messages and
                        // failures are tagged with the WSDL location rather than a schema file.
                        schemas.Add(XmlSchema.Read(schemaReader, (sender, args) =>
                        {
                            OnValidationEvent(location, args);
                        }));
                    }
                    catch (Exception ex)
                    {
                        throw new SchemaReadException(schemaReader , location , ex);
                    }
                }
            }
        }
    }
}
