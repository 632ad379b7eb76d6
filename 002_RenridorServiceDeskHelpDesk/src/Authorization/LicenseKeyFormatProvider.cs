using System;
using System.Collections.Generic;
using System.Xml;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Meldedex.Compression;

namespace Renridor.ServiceDesk.HelpDesk.Authorization
{    
    /// <summary>
    /// Provides functionality for creating or parsing a license key.
    /// </summary>
    [Component]
    public class LicenseKeyFormatProvider
    {
        #region Private constants

        /// <summary>
        /// Fixed length of the signature at the start of every key; a 1024-bit RSA signature is 128
        /// bytes.
        /// </summary>
        private const int _SignatureLengthInBytes = 128;        

        #endregion
        
        #region Public Methods
        /// <summary>
        /// Assembles the license key given the xml file contents with 
        /// the license and a signer object provided. 
        /// </summary>
        /// <param name="licenseKeyXmlData">The license key XML data.</param>
        /// <param name="dataSigner">The data signer.</param>
        /// <returns></returns>
        public virtual string AssembleLicenseKey( string licenseKeyXmlData, ICryptographicSigner dataSigner )
        {
            //remove whitespace and comments from the XML
            string licenseKeyXmlDataWithoutWhitespace = RemoveWhitespaceAndCommentsFromXml( licenseKeyXmlData );

            //encode the string to transform it to a byte array
            byte[] uncompressedByteArray
                = new System.Text.UTF8Encoding().GetBytes( licenseKeyXmlDataWithoutWhitespace );

            //huffman encode the Right information
            byte[] compressedByteArray = AdaptiveHuffmanProvider.Compress( uncompressedByteArray );

            //sign the data 
            byte[] signatureByteArray = dataSigner.Sign( compressedByteArray );

            //create the license key
            byte[] licenseKey = ConcatenateSignatureAndData( signatureByteArray, compressedByteArray );
            //encode with base64
            return Convert.ToBase64String( licenseKey );
        }

        /// <summary>
        /// Determines whether the license key has a valid signature.
        /// </summary>
        /// <param name="licenseKey">The license key.</param>
        /// <param name="signatureVerifier">The signature verifier.</param>
        /// <returns></returns>
        public virtual bool LicenseKeyHasValidSignature( string licenseKey, LicenseCryptographicSignatureVerifier signatureVerifier )
        {
            // Any failure here, such as bad base64 or a verifier error, is logged and treated as
            // an invalid signature rather than thrown.
            try
            {
                //extract the signature from the license key
                byte[] signature = ExtractSignature( licenseKey );

                //extract the signed data from the key
                byte[] licenseKeyData = ExtractSignedData( licenseKey );

                // A null signature or null data reaches the verifier when the key is null or too
                // short.
                return signatureVerifier.IsValidSignatureForData( signature, licenseKeyData );
            }
            catch( Exception ex )
            {
                Logger.Error( this, ex, "Exception at checking licence key for valid signature." );
                return false;
            }
        }

        /// <summary>
        /// Gets the license key XML data.
        /// </summary>
        /// <param name="licenseKey">The license key.</param>
        /// <returns></returns>
        public virtual string GetLicenseKeyXmlData( string licenseKey )
        {
            // Returns null on error but an empty string for a null key or a key no longer than the
            // signature, so callers must handle both.
            try
            {
                //if extract signed data returns an empty array or null, the following method returns an empty string
                byte[] licenseKeyData = ExtractSignedData( licenseKey );

                //decode licenseKeyData and return it as a string
                return DecompressAndEncodeData( licenseKeyData );
                
            }
            catch ( Exception ex )
            {
                Logger.Error( this, ex, "Exception at GetLicenseKeyXmlData()" );
                return null;
            }
        }

        #endregion

        #region Private methods

        private byte[] ConcatenateSignatureAndData( byte[] signatureByteArray, byte[] compressedDataByteArray )
        {
            // The layout is the signature, then the data; the data offset is fixed at 128, so a
            // signature of any other length breaks the layout.
            byte[] concatenatedByteArray 
                = new byte[ signatureByteArray.Length + compressedDataByteArray.Length ];

            signatureByteArray.CopyTo( concatenatedByteArray, 0 );
            // With a 128 byte signature and 40 bytes of data, the result is 168 bytes and the data
            // starts at offset 128.
            compressedDataByteArray.CopyTo( concatenatedByteArray, _SignatureLengthInBytes );

            return concatenatedByteArray;
        } 

        /// <summary>
        /// Extracts the signature from license key.
        /// </summary>
        /// <param name="licenseKey">The license key.</param>
        /// <returns></returns>
        private byte[] ExtractSignature( string licenseKey )
        {
            if ( licenseKey == null ) return null;
            byte[] licenseKeyBytes = Convert.FromBase64String( licenseKey );

            // A key of exactly 128 bytes still gives a signature, but ExtractSignedData gives null
            // for it.
            if ( licenseKeyBytes.Length < _SignatureLengthInBytes)
                return null;

            byte[] signature = new byte[ _SignatureLengthInBytes ];

            Array.Copy( licenseKeyBytes, 0, signature, 0, _SignatureLengthInBytes );

            return signature;
        }

        /// <summary>
        /// Extracts the signed data from the license key.
        /// </summary>
        /// <param name="licenseKey">The license key.</param>
        /// <returns></returns>
        private byte[] ExtractSignedData( string licenseKey )
        {
            if ( licenseKey == null ) return null;
            byte[] licenseKeyBytes = Convert.FromBase64String( licenseKey );

            // For a decoded key of 168 bytes, dataSize is 40; any key of 128 bytes or less leaves
            // no data.
            int dataSize = licenseKeyBytes.Length - _SignatureLengthInBytes;

            //if the <paramref name="licenseKey"/> is not longer than the signature length, return null;
            if ( dataSize <= 0 )
                return null;

            byte[] data = new byte[ dataSize ];

            Array.Copy(
                licenseKeyBytes, _SignatureLengthInBytes, 
                data, 0, 
                dataSize);

            return data;
        }

        /// <summary>
        /// Decompresses the data and returns it as an UTF8 encoded string.
        /// </summary>
        /// <param name="compressedData">The compressed data.</param>
        /// <returns></returns>
        private string DecompressAndEncodeData( byte[] compressedData )
        {
            //treat null and empty arrays as equivalent
            if ( compressedData == null || compressedData.Length == 0 )
                return String.Empty;

            //decompress the data
            byte[] compressionResult = AdaptiveHuffmanProvider.Decompress( compressedData );
            
            //transform the byte array to string using UTF8 encoding
            return new System.Text.UTF8Encoding().GetString( compressionResult );
        }

        private string RemoveWhitespaceAndCommentsFromXml( string strXmlData )
        {
            //Create a XmlDocument
            XmlDocument xmlDocument = new XmlDocument();
            // A null resolver stops external entities and DTDs from being fetched while the XML is
            // parsed.
            xmlDocument.XmlResolver = null;
            // Insignificant whitespace is dropped on load, so the same license always compresses
            // to the same bytes and keeps a stable signature.
            xmlDocument.PreserveWhitespace = false;

            xmlDocument.LoadXml( strXmlData );

            //remove the comments one at a time until none is left (each child node may have comments)
            bool commentFound = RemoveCommentFromXmlNode( xmlDocument );
            // Removing a node during enumeration would break the loop, so only one comment is
            // removed per pass and the tree is walked again until none is left.
            while ( commentFound )
                commentFound = RemoveCommentFromXmlNode( xmlDocument );

            return xmlDocument.OuterXml;
        }

        private bool RemoveCommentFromXmlNode( XmlNode objNode )
        {
            //if we found a comment, remove it and return true, else return false
            if ( objNode.NodeType == XmlNodeType.Comment )
            {
                // A comment with no parent cannot be removed and is reported as not found, which
                // also ends the outer loop.
                if ( objNode.ParentNode != null )
                {
                    objNode.ParentNode.RemoveChild( objNode );
                    return true;
                }
            }
            else
            {
                foreach ( XmlNode childNode in objNode )
                {
                    bool commentFound = RemoveCommentFromXmlNode( childNode );
                    if ( commentFound )
                        return true;
                }
            }

            return false;
        }

        #endregion 
    }
}
