/*
 * Converts a text file from one character encoding to another. It takes both encodings from one
 * argument split at "_to_", reads the whole source into memory and writes it out in the target
 * encoding, replacing the destination file.
 */
using System;
using System.IO;
using System.Text;
using GARDAREN.MELVATOR.DataConverter.Common;

namespace GARDAREN.MELVATOR.DataConverter.Transl
{  	class Converter: IDataConverter
  	{ 	public int Run( string[] cmdLineArgs)
    	{	if( cmdLineArgs.Length == 0  ||
    		(	cmdLineArgs.Length == 1 &&
    			(cmdLineArgs[0] == "/?" || cmdLineArgs[0] == "-?") ) 
  	        )
	        {	Console.WriteLine(
		        	"\nArguments: <srcEncoding_to_dstEncoding> <srcFile> <dstFile>" +
		        	"\n\nExamples of <srcEncoding_to_dstEncoding>: utf8_to_1257, unicode_to_1257"
	        	);
  		        return 0;
	        }

            // Once the help case is handled, any argument count other than three throws
            // ConverterException with code 1.
            if( cmdLineArgs.Length != 3 )
		        throw new ConverterException("Bad command line syntax", 1);

        	// transl srcEncoding_to_dstEncoding inFile outFile
        	// e.g. utf8_to_1257 FROM.xml TO.xml
			string encodingDir = cmdLineArgs[0].ToLower();
			// Splits at the first "_to_" after lower-casing, so "UTF8_to_1257" gives the source
			// "utf8" and the target "1257".
			int ptr = encodingDir.IndexOf( "_to_" );
			if( ptr < 0 )
				throw new ApplicationException(
					@"Missing ""_to_"" in <srcEncoding_to_dstEncoding>");
			Encoding srcEnc = String2Encoding( encodingDir.Substring( 0, ptr));
			Encoding dstEnc = String2Encoding(
				encodingDir.Substring( ptr + "_to_".Length));

        	// convert file
        	using(	StreamReader srcFile = new StreamReader( cmdLineArgs[ 1], srcEnc) )
			using(	StreamWriter dstFile = new StreamWriter(
                        cmdLineArgs[ 2], false, dstEnc) )
			{	dstFile.Write( srcFile.ReadToEnd() );
			}

			return 0;
 		}

        Encoding String2Encoding( string encoding )
        {   // "utf-8", "ms-1251", 1251
            switch( encoding.ToUpper() )
            {	case "UTF8": return Encoding.UTF8;
            	case "UTF7": return Encoding.UTF7;
            }
            // An all-digit name is read as a code page number, so "1257" becomes
            // GetEncoding(1257); other names such as "utf-8" go to GetEncoding by name.
            if(	System.Text.RegularExpressions.Regex.Match(
            		encoding, @"^\d+$" ).Success
            )   return Encoding.GetEncoding(
            		Int32.Parse( encoding ) );

			return Encoding.GetEncoding( encoding );
        }
  	}
}
