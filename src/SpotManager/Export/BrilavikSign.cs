using System;
using System.IO;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;
using SpotManager.Logging;

namespace SpotManager.Export
{
    /// <summary>
    /// Signs exported XML files with an enveloped XML-DSig signature and checks such signatures
    /// against a fixed RSA public key.
    /// </summary>
    public class BrilavikSign
    {
        /// <summary>
        /// Signs the file in place and rewrites it with tab indentation. Returns false when the
        /// file is missing or any step throws; the error is logged, not rethrown.
        /// </summary>
        public static bool SignXmlFile( string fileName )
        {
            bool fSigned = true;

            try
            {
                if ( !File.Exists( fileName ) )
                {
                    Log.Instance.LogInfo( "The XML signature file to verify is not found." );
                    return false;
                }

                CspParameters cspParams = new CspParameters();
                cspParams.KeyContainerName = "XML_DSIG_RSA_KEY";
                RSACryptoServiceProvider rsaKey = new RSACryptoServiceProvider();
                rsaKey.FromXmlString( "<RSAKeyValue>YOUR_RSA_PRIVATE_KEY</RSAKeyValue>" );

                XmlDocument xmlDoc = new XmlDocument() { PreserveWhitespace = true };

                using ( XmlReader reader = XDocument.Parse( File.ReadAllText( fileName ) ).CreateReader() )
                {
                    xmlDoc.Load( reader );
                }

                SignXml( xmlDoc, rsaKey );

                SignedXml signedXml = new SignedXml( xmlDoc );

                Log.Instance.LogInfo( "XML file signed" );

                XmlWriterSettings settings = new XmlWriterSettings()
                {
                    Indent = true,
                    IndentChars = "\t",
                    NewLineChars = "\r\n",
                    NewLineHandling = NewLineHandling.Replace
                };
                using ( XmlWriter writer = XmlWriter.Create( fileName, settings ) )
                {
                    xmlDoc.Save( writer );
                }
            }
            catch ( Exception ex )
            {
                fSigned = false;
                Log.Instance.LogError( "XML file sign fail: " + ex.Message );
            }

            return fSigned;
        }

        /// <summary>
        /// Adds one enveloped signature over the whole document as the last child of the root
        /// element, with the RSA public key embedded in KeyInfo. Throws ArgumentException on a null
        /// document or key.
        /// </summary>
        public static void SignXml( XmlDocument xmlDoc, RSA rsaKey )
        {
            // Check arguments.
            if ( xmlDoc == null )
            {
                throw new ArgumentException( "xmlDoc" );
            }

            if ( rsaKey == null )
            {
                throw new ArgumentException( "Key" );
            }

            // Signature elements from an earlier signing are taken out first, because VerifyXml
            // rejects a document holding more than one.
            XmlNodeList nodeList = xmlDoc.GetElementsByTagName( "Signature" );

            // remove existing signature
            if ( nodeList != null )
            {
                for ( int i = 0; i < nodeList.Count; i++ )
                {
                    xmlDoc.DocumentElement.RemoveChild( nodeList[i] );
                }
            }

            // Create a SignedXml object.
            SignedXml signedXml = new SignedXml( xmlDoc );

            // Add the key to the SignedXml document.
            signedXml.SigningKey = rsaKey;

            // Create a reference to be signed.
            Reference reference = new Reference();
            // An empty URI references the whole document that contains the signature.
            reference.Uri = "";

            // Add an enveloped transformation to the reference.
            XmlDsigEnvelopedSignatureTransform env = new XmlDsigEnvelopedSignatureTransform();
            // The enveloped transform keeps the Signature element itself out of the digest, since
            // it sits inside the signed document.
            reference.AddTransform( env );

            // Add the reference to the SignedXml object.
            signedXml.AddReference( reference );

            // Create a new KeyInfo object.
            KeyInfo keyInfo = new KeyInfo();

            // Load the key into the KeyInfo.
            keyInfo.AddClause( new RSAKeyValue( rsaKey ) );

            // Add the KeyInfo object to the SignedXml object.
            signedXml.KeyInfo = keyInfo;

            // Compute the signature.
            signedXml.ComputeSignature();

            // Get the XML representation of the signature and save it to an XmlElement object.
            XmlElement xmlDigitalSignature = signedXml.GetXml();

            // Append the signature to the XML document.
            xmlDoc.DocumentElement.AppendChild( xmlDoc.ImportNode( xmlDigitalSignature, true ) );
        }

        /// <summary>
        /// Returns false when the file is missing, the signature does not match, or anything
        /// throws, including a document with no Signature element or more than one. Failures are
        /// only logged.
        /// </summary>
        public static bool VerifyXmlFile( string fileName )
        {
            bool fVerified = false;

            try
            {
                if ( !File.Exists( fileName ) )
                {
                    Log.Instance.LogInfo( "The XML signature file to verify is not found." );
                    return false;
                }

                CspParameters cspParams = new CspParameters();
                cspParams.KeyContainerName = "XML_DSIG_RSA_KEY";
                RSACryptoServiceProvider rsaKey = new RSACryptoServiceProvider();
                // Only the modulus and exponent are loaded, so this key can check signatures but
                // never create them.
                rsaKey.FromXmlString( "<RSAKeyValue><Modulus>mPqbsMmEQM5UQTTdwM06RAsHrb7mrnSro5kAvO6pFFcyXcZUT6TGvv6crpJvsZ/luEt0cM+nDjRcjyKedpxf0V2cJp5dISzaVF4RlpJTm5NapWV9LY6+CQMa7nyb3JncI8nsdVx/H+w86YiJm6O9pE/Vn1BN0P6XRsTXNVWjpgCTuPpfoSM9CcBPw5tLM8LIk9QWd9JT0uhVVw1zWUqtRIyyMb4SOqxzL67AV+idHHIF+NWl+D93g6Y+EsyX4+AZRfpE7JYbyN4jCwegAPQmsg/vOeCUgTjnV5ygTXJzrPell+jX/BOAniXsRAbj4z9UwAl+Zr7qurPSQspMnds05w==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>" );

                XmlDocument xmlDoc = new XmlDocument() { PreserveWhitespace = true };

                using ( XmlReader reader = XDocument.Parse( File.ReadAllText( fileName ) ).CreateReader() )
                {
                    xmlDoc.Load( reader );
                }

                Log.Instance.LogInfo( "Verifying signature..." );
                fVerified = VerifyXml( xmlDoc, rsaKey );

                if ( fVerified )
                {
                    Log.Instance.LogInfo( "The XML signature is valid." );
                }
                else
                {
                    Log.Instance.LogInfo( "The XML signature is not valid." );
                }
            }
            catch ( Exception ex )
            {
                Log.Instance.LogError( "XML file verify fail: " + ex.Message );
            }

            return fVerified;
        }

        /// <summary>
        /// Throws CryptographicException unless there is exactly one Signature element. The result
        /// depends on the Key passed in, not on the KeyInfo stored in the signature.
        /// </summary>
        public static bool VerifyXml( XmlDocument Doc, RSA Key )
        {
            // Check arguments.
            if ( Doc == null )
            {
                throw new ArgumentException( "Doc" );
            }

            if ( Key == null )
            {
                throw new ArgumentException( "Key" );
            }

            // Create a new SignedXml object and pass it the XML document class.
            SignedXml signedXml = new SignedXml( Doc );

            // Find the "Signature" node and create a new XmlNodeList object.
            XmlNodeList nodeList = Doc.GetElementsByTagName( "Signature" );

            // Throw an exception if no signature was found.
            if ( nodeList.Count <= 0 )
            {
                throw new CryptographicException( "Verification failed: No Signature was found in the document." );
            }
            // Throw an exception if more than one signature was found.
            if ( nodeList.Count >= 2 )
            {
                throw new CryptographicException( "Verification failed: More that one signature was found for the document." );
            }

            // Load the first <signature> node.  
            signedXml.LoadXml( ( XmlElement )nodeList[0] );

            // Check the signature and return the result.
            return signedXml.CheckSignature( Key );
        }
    }
}
