/*
 * Reads certificates from the current user's personal store, can narrow them with a
 * "FindType:value" criterion, reports their details as text, and proves access to one
 * certificate's private key by signing a SHA-256 hash of the Windows user name and checking the
 * signature with its public key. SCAuthenticate does this work and builds one string of "Key:
 * value" entries, each followed by the separator "||". SCInterrogate turns a compound request
 * number into the options for ValidateUser, runs it on a new SCAuthenticate, and copies that
 * object's properties into its own. Most failures are caught and their messages appended to an
 * error string instead of being thrown.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

/*
 This original attempt was modified to use the X509Certificate2UI.SelectFromCollection 
 method after I couldn't figure out how to get a valid PIN from the 
 GetCertificateFromSmartCardWithPrivateKey method. Addtionally, both methods seem to 
 lead to the same PIN dialog, so I chose to use the more accessible option.
 */
namespace SmartCardAuthenticateNS
{
    //*************************** SCAuthenticate - BEGIN ********************************//
     public class SCAuthenticate
    {
        private short optioncall;

        // these were marshalled to C++, but the CLR isn't very happy with it ...

        private int certNumCheck;
        /// <summary>
        /// Byte length of the raw data of the certificate extracted last; only its string form
        /// appears in the output.
        /// </summary>
        private long rawdatalength;
        /// <summary>
        /// Collects the messages of every exception caught during a call; it is appended to and
        /// never cleared, so an instance used twice keeps earlier messages.
        /// </summary>
        private string cryptographicExc = string.Empty;

        // - they, plus the SCAuthenticateVersion property, were set up with properties
        // in case want more protection on the set ...

        private string scAuthenticateVersion = string.Empty;

        /// <summary>
        /// Separator written after every entry; it has a public setter, so changing it before
        /// ValidateUser changes the whole output, for example "AuthUser: name||" becomes "AuthUser:
        /// name;" with ";".
        /// </summary>
        private string strEnd = "||";
        private string authuser = string.Empty;

        /// <summary>
        /// These per-certificate fields hold the details of the certificate passed last to
        /// ExtractCertificateInfo and are overwritten by each call.
        /// </summary>
        private string friendlyname = string.Empty;
        private string certverifiedstatus = string.Empty;
        private string simplename = string.Empty;
        private string subjectalternatename = string.Empty;
        private string email = string.Empty;
        private string signaturealgorithm = string.Empty;

        private string privatekey = string.Empty;
        private string publickey = string.Empty;
        private string certarchivedstatus = string.Empty;

        private string rawdatalengthAsStr = string.Empty;
        /// <summary>
        /// The main result: it starts with the user name and grows with each certificate block and
        /// validation entry.
        /// </summary>
        private string combinedcertsinfo = string.Empty;
        private string certasplaintext = string.Empty;
        /// <summary>
        /// Set to "True" only after the signature check succeeds; otherwise it keeps its empty
        /// value.
        /// </summary>
        private string cacisvalidatedstatus = string.Empty;
        private string certThumbprint = string.Empty;
        
        /// <summary>
        /// Sets the version string reported by SCAuthenticateVersion.
        /// </summary>
        public SCAuthenticate( )
        {
            scAuthenticateVersion = "1.1.0";
        }

        public string SCAuthenticateVersion                    // did this as an example of using properties in c#
        {
            get { return scAuthenticateVersion; }
            internal set { scAuthenticateVersion = value; }
        }
        public string CACisValidatedStatus                    // did this as an example of using properties in c#
        {
            get { return cacisvalidatedstatus; }
            internal set { cacisvalidatedstatus = value; }
        }
        public string CertAsPlainText                    // did this as an example of using properties in c#
        {
            get { return certasplaintext; }
            internal set { certasplaintext = value; }
        }
        public short OptionCall
        {
            get { return optioncall; }
            set { optioncall = value; }
        }
        public string StrEnd
        {
            get { return strEnd; }
            set { strEnd = value; }
        }
        /// <summary>
        /// Like most properties here it has an internal setter, so only code in this assembly can
        /// replace the result; OptionCall and StrEnd are the ones with public setters.
        /// </summary>
        public string CombinedCertsInfo
        {
            get { return combinedcertsinfo; }
            internal set { combinedcertsinfo = value; }
        }
        public string AuthUser
        {
            get { return authuser; }
            internal set { authuser = value; }
        }
        public string FriendlyName
        {
            get { return friendlyname; }
            internal set { friendlyname = value; }
        }
        public string CertVerifiedStatus
        {
            get { return certverifiedstatus;  }
            internal set { certverifiedstatus = value; }
        }
        public string SimpleName
        {
            get { return simplename ; }
            internal  set { simplename  = value ; }
        }
        public string SubjectAlternateName
        {
            get { return subjectalternatename ; }
            internal  set { subjectalternatename  = value ; }
        }
        public string Email
        {
            get { return email ; }
            internal  set { email  = value ; }
        }
        public string SignatureAlgorithm
        {
            get { return signaturealgorithm ; }
            internal  set { signaturealgorithm  = value ; }
        }
        public string PrivateKey
        {
            get { return privatekey ; }
            internal set { privatekey  = value ; }
        }
        public string PublicKey
        {
            get { return publickey ; }
            internal  set { publickey  = value ; }
        }
        public string CertArchivedStatus
        {
            get { return certarchivedstatus ; }
            internal set { certarchivedstatus  = value ; }
        }
        public string RawDataLengthAsStr
        {
            get { return rawdatalengthAsStr; }
            internal set { rawdatalengthAsStr = value; }
        }

        public string CertThumbprint
        {
            get { return certThumbprint; }
            internal set { certThumbprint = value; }
        }
        public string CryptographicExc
        {
            get { return cryptographicExc; }
            internal set { cryptographicExc = value; }
        }

        /*****************************************************
        ValidateUser 
        returns true if user is confirmed, 
        false otherwise

        The user's data can be extracted from the combinedcertsinfo string.
        ********************************************************/
        public bool ValidateUser(bool returnAllTimeValidCerts, bool validateUsingPIN, bool selectCertificate, int certificatePreselection, string selectionCriteria, bool validateCertificateCA)
        {
            // Returns true only when a certificate's private key signs the user-name hash and its
            // public key verifies it. returnAllTimeValidCerts appends a block for every filtered
            // certificate, validateUsingPIN runs the signature test, selectCertificate shows a
            // picker instead of taking index certificatePreselection, selectionCriteria narrows
            // the set, and validateCertificateCA is passed to Find as its validOnly flag.
            X509Certificate2Collection certificates1;
            bool returnVal1 = false;
            bool useCertCollection;
            int thumbprintPosition;

            // The current Windows account name starts the output and is also the data that gets
            // hashed and signed below.
            authuser = System.Security.Principal.WindowsIdentity.GetCurrent().Name; // current Windows user
            combinedcertsinfo = "AuthUser: " + authuser + strEnd;

            try
            {
                // Personal store of the current user; the code below only reads from it.
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser); // define container for certs                                                                                                                        
                try
                {
                    try
                    {
                        // OpenExistingOnly makes the open fail instead of creating the store; the
                        // resulting exception is caught below and only adds to the error text.
                        store.Open(OpenFlags.OpenExistingOnly);                                             /* open existing store */

                        // Keeps certificates valid at this moment; when validateCertificateCA is
                        // true, Find also drops certificates whose chain does not validate.
                        certificates1 = store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, validateCertificateCA);

                        if (selectionCriteria != "")
                        {
                            // The criterion is split at its first colon, so
                            // "FindByIssuerName:Example CA" searches issuer names for "Example CA"
                            // and the value may itself contain colons; a missing or leading colon
                            // or an empty part skips the filter.
                            var separatorIdx = selectionCriteria.IndexOf(":");
                            if (separatorIdx > 0)
                            {
                                var findType = selectionCriteria.Substring(0, separatorIdx);
                                var findValue = selectionCriteria.Substring(separatorIdx+1);

                                if (findType != "" & findValue != "")
                                {
                                    useCertCollection = true;
                                    X509FindType theFindType;
                                    switch (findType)
                                    {
                                        case "FindByThumbprint": theFindType = X509FindType.FindByThumbprint;
                                            break;
                                        case "FindBySubjectName": theFindType = X509FindType.FindBySubjectName;
                                            break;
                                        case "FindBySubjectDistinguishedName": theFindType = X509FindType.FindBySubjectDistinguishedName;
                                            break;
                                        case "FindByIssuerName": theFindType = X509FindType.FindByIssuerName;
                                            break;
                                        case "FindByIssuerDistinguishedName": theFindType = X509FindType.FindByIssuerDistinguishedName;
                                            break;
                                        case "FindBySerialNumber": theFindType = X509FindType.FindBySerialNumber;
                                            break;
                                        case "FindByTimeValid": theFindType = X509FindType.FindByTimeValid;
                                            break;
                                        case "FindByTimeNotYetValid": theFindType = X509FindType.FindByTimeNotYetValid;
                                            break;
                                        case "FindByTimeExpired": theFindType = X509FindType.FindByTimeExpired;
                                            break;
                                        case "FindByTemplateName": theFindType = X509FindType.FindByTemplateName;
                                            break;
                                        case "FindByApplicationPolicy": theFindType = X509FindType.FindByApplicationPolicy;
                                            break;
                                        case "FindByCertificatePolicy": theFindType = X509FindType.FindByCertificatePolicy;
                                            break;
                                        case "FindByExtension": theFindType = X509FindType.FindByExtension;
                                            break;
                                        case "FindByKeyUsage": theFindType = X509FindType.FindByKeyUsage;
                                            break;
                                        case "FindBySubjectKeyIdentifier": theFindType = X509FindType.FindBySubjectKeyIdentifier;
                                            break;
                                        // An unknown find type leaves the collection unfiltered;
                                        // the assignment here only gives theFindType a value so
                                        // the code compiles.
                                        default: useCertCollection = false;
                                            theFindType = X509FindType.FindBySubjectKeyIdentifier;
                                            break;
                                    }

                                    if (useCertCollection)
                                    {
                                        // This second filter keeps only certificates that
                                        // validate when validateCertificateCA asks for it.
                                        certificates1 = certificates1.Find(theFindType, findValue, validateCertificateCA);
                                    }
                                }
                            }
                        }

                        var i = 0;
                        // Thumbprints are recorded in collection order so the position of a
                        // validated certificate can be reported later.
                        string[] thumbprints = new string[certificates1.Count];
                        
                        foreach (X509Certificate2 cert in certificates1)
                        {
                            thumbprints[i] = cert.Thumbprint;
                            i++;
                        }

                        if (returnAllTimeValidCerts)
                        {
                            #region ExtractCertificateInfoCall
                            foreach (X509Certificate2 cert in certificates1)
                            {
                                // certNumCheck numbers the listed blocks from 1; it is a field, so
                                // a second call on the same instance keeps counting from where the
                                // first stopped.
                                certNumCheck++;
                                try
                                {
                                    X509Certificate2 certNum = cert;
                                    // A copy of the loop variable is made because a foreach
                                    // iteration variable cannot be passed by ref.
                                    combinedcertsinfo += ExtractCertificateInfo(ref certNum);
                                }
                                catch (System.Security.Cryptography.CryptographicException ce)
                                {
                                    // A certificate whose details throw is skipped and the rest
                                    // are still listed.
                                    cryptographicExc += ce.Message;
                                }
                            }
                            #endregion
                            
                            #region ExecptionsForCollection
                            // After listing, the per-certificate fields are cleared so the
                            // properties do not describe whichever certificate was listed last; a
                            // successful validation below fills them again.
                            friendlyname = string.Empty;
                            certverifiedstatus = string.Empty;
                            simplename = string.Empty;
                            subjectalternatename = string.Empty;
                            email = string.Empty;
                            signaturealgorithm = string.Empty;
                            privatekey = string.Empty;
                            publickey = string.Empty;
                            certarchivedstatus = string.Empty;
                            rawdatalength = 0;
                            rawdatalengthAsStr = string.Empty;
                            certThumbprint = string.Empty;
                            certasplaintext = string.Empty;
                            #endregion
                        }

                        if (validateUsingPIN & (certificates1.Count > 0))
                        {
                            // The test needs at least one certificate; the first one is the
                            // default, replaced by the picked or preselected one.
                            X509Certificate2 cert1 = certificates1[0];

                            if (selectCertificate)
                            {
                                // Single-selection dialog; cancelling gives an empty collection,
                                // so no signature test runs and the method returns false.
                                X509Certificate2Collection selectedcerts = X509Certificate2UI.SelectFromCollection(certificates1, "Select a Certificate", "AudBase needs your credentials:", X509SelectionFlag.SingleSelection);
                                useCertCollection = selectedcerts.Count == 1;

                                if (useCertCollection)
                                {
                                    cert1 = selectedcerts[0];
                                }
                            }
                            else
                            {
                                // Preselection is a zero-based index that must be in range, for
                                // example index 2 needs at least three certificates; otherwise no
                                // test runs.
                                useCertCollection = certificates1.Count > certificatePreselection;
                                if (useCertCollection)
                                {
                                    cert1 = certificates1[certificatePreselection];
                                }
                            }

                            if (useCertCollection)
                            {
                                #region PublicPrivateKeyAccess
                                /************************************************************************
                                * following code is relevent code from:
                                * https://docs.microsoft.com/en-us/dotnet/standard/security/sign-and-verify-a-hash-using-rsa
                                * *********************************************************************/
                                try
                                {
                                    // The private key must be an RSACryptoServiceProvider; another
                                    // key type makes the cast throw, and the general catch below
                                    // records it.
                                    using (RSACryptoServiceProvider certificateProvider1 = (RSACryptoServiceProvider)cert1.PrivateKey)
                                    {
                                        System.Security.Cryptography.SHA256CryptoServiceProvider SHAhasher1 = new System.Security.Cryptography.SHA256CryptoServiceProvider();

                                        /* Hash the data */

                                        System.Text.UnicodeEncoding u_ce1 = new System.Text.UnicodeEncoding();

                                        // The user name is encoded as UTF-16, hashed with SHA-256
                                        // and the hash signed with the private key; verifying that
                                        // signature with the public key shows the private key was
                                        // usable.
                                        byte[] byteAuthUser1 = u_ce1.GetBytes(AuthUser);
                                        byte[] computedHash1 = SHAhasher1.ComputeHash(byteAuthUser1);
                                        byte[] signedHash1 = certificateProvider1.SignHash(computedHash1, System.Security.Cryptography.CryptoConfig.MapNameToOID("SHA256"));

                                        using (RSACryptoServiceProvider publicKey1 = (RSACryptoServiceProvider)cert1.PublicKey.Key)
                                        {
                                            if (publicKey1.VerifyHash(computedHash1, System.Security.Cryptography.CryptoConfig.MapNameToOID("SHA256"), signedHash1))
                                            {
                                                // Resetting the counter labels the validated
                                                // certificate's block "#CERTnum: 0", apart from the
                                                // blocks listed from 1.
                                                certNumCheck = 0;

                                                combinedcertsinfo += ExtractCertificateInfo(ref cert1);
                                                cacisvalidatedstatus = "True";
                                                combinedcertsinfo = combinedcertsinfo + "CACisValidated: " + cacisvalidatedstatus + strEnd +
                                                    "ValidatedThumbprint: " + cert1.Thumbprint + strEnd;
                                                // Adds one "ValidatedPosition" entry per matching
                                                // thumbprint; if the validated certificate was third
                                                // in the filtered collection the entry is
                                                // "ValidatedPosition: 2||".
                                                thumbprintPosition = 0;
                                                while (thumbprintPosition < thumbprints.Length)
                                                {
                                                    if (thumbprints[thumbprintPosition].Equals(cert1.Thumbprint))
                                                    {
                                                        combinedcertsinfo = combinedcertsinfo + "ValidatedPosition: " + thumbprintPosition.ToString() + strEnd;
                                                    }
                                                    thumbprintPosition++;
                                                }
                                                // This is the only place the result becomes true.
                                                returnVal1 = true;
                                            }
                                        }
                                    }
                                }
                                catch (System.Security.Cryptography.CryptographicException ce)
                                {
                                    // Any failure in signing or verifying leaves the result false
                                    // and only extends the error text.
                                    cryptographicExc += ce.Message;
                                }
                                catch (Exception ge)
                                {
                                    cryptographicExc += "RSACryptoServiceProvider generalExc: " + ge.Message;
                                }
                                #endregion
                            }
                        }
                    }
                    catch (System.Security.Cryptography.CryptographicException ce)
                    {
                        cryptographicExc += ce.Message;
                    }
                    catch (Exception ge)
                    {
                        cryptographicExc += "X509Certificate2Collection generalExc: " + ge.Message;
                    }
                }
                finally
                {
                    // The store is closed and disposed whether or not the search and test
                    // succeeded.
                    store.Close();
                    store.Dispose();
                }
            }
            catch (System.Security.Cryptography.CryptographicException ce)
            {
                // These outer handlers catch what the inner ones do not reach, such as a failure
                // creating the store or closing it.
                cryptographicExc += ce.Message;
            }

            catch (Exception ge)
            {
                cryptographicExc += "X509Certificate2Collection generalExc: " + ge.Message;
            }

            return returnVal1;
        }
        /// <summary>
        /// Overwrites every per-certificate field from the given certificate and returns them as
        /// one block of separator-terminated entries numbered by certNumCheck; the reference passed
        /// in is not reassigned.
        /// </summary>
        public string ExtractCertificateInfo(ref X509Certificate2 certificate)
        {
            friendlyname = certificate.FriendlyName;
            // Verify runs chain validation, and its outcome is stored as the text "True" or
            // "False".
            if (certificate.Verify())
            {
                certverifiedstatus = "True";
            }
            else
            {
                certverifiedstatus = "False";
            }
            simplename = certificate.GetNameInfo(X509NameType.SimpleName, false);
            subjectalternatename = certificate.GetNameInfo(X509NameType.UpnName, false);
            email = certificate.GetNameInfo(X509NameType.EmailName, false);
            signaturealgorithm = certificate.SignatureAlgorithm.FriendlyName;
            // ToXmlString(false) exports only the public key parameters.
            publickey = certificate.PublicKey.Key.ToXmlString(false);
            if (certificate.Archived)
            {
                certarchivedstatus = "True";
            }
            else
            {
                certarchivedstatus = "False";
            }
            rawdatalength = certificate.RawData.Length;
            rawdatalengthAsStr = Convert.ToString(rawdatalength);
            // The verbose text spans several lines, so a block can contain line breaks; only the
            // separator marks where entries end.
            certasplaintext = certificate.ToString(true);
            certThumbprint = certificate.Thumbprint;

            return ("#CERTnum: " + Convert.ToString(certNumCheck) + strEnd +
                    "FriendlyName: " + friendlyname + strEnd +
                    "CertVerifiedStatus: " + certverifiedstatus + strEnd +
                    "SimpleName: " + simplename + strEnd +
                    "SubjectAlternateName: " + subjectalternatename + strEnd +
                    "Email: " + email + strEnd +
                    "Thumbprint: " + certThumbprint + strEnd +
                    "SignatureAlgorithm: " + signaturealgorithm + strEnd +
                    "CertArchivedStatus: " + certarchivedstatus + strEnd +
                    "RawDataLength: " + rawdatalengthAsStr + strEnd +
                    "PrivateKey: " + privatekey + strEnd +
                    "PublicKey: " + publickey + strEnd +
                    "CertificateAsPlainText: " + certasplaintext + strEnd);
        }

    }
    //**************************** SCAuthenticate - END *******************************//

    //*************************** SCInterrogate - BEGIN *******************************//
    public class SCInterrogate
    {
        private string scInterrogateVersion = string.Empty;
        /// <summary>
        /// Set when a PIN validation fails or the request number is negative; each message ends
        /// with "||".
        /// </summary>
        private string authenticationErr = string.Empty;
        private string cryptographicExc = string.Empty;

        private string authuser = string.Empty;

        private string friendlyname = string.Empty;
        private string certverifiedstatus = string.Empty;
        private string simplename = string.Empty;
        private string subjectalternatename = string.Empty;
        private string email = string.Empty;
        private string signaturealgorithm = string.Empty;

        private string privatekey = string.Empty;
        private string publickey = string.Empty;
        private string certarchivedstatus = string.Empty;

        private string certThumbprint = string.Empty;

        private string rawdatalengthAsStr = string.Empty;
        private string combinedcertsinfo = string.Empty;
        private string certasplaintext = string.Empty;
        private string cacisvalidatedstatus = string.Empty;

        public SCInterrogate()                   /* Constuctor method */
        {
            scInterrogateVersion = "1.2.0";
        }

        #region ClassVariablesReturned

        /// <summary>
        /// These properties expose copies of the SCAuthenticate values taken after each
        /// GetSmartCardInfo_CS call, and all have internal setters.
        /// </summary>
        public string SCInterrogateVersion_propCS                    // did this as an example of using properties in c#
        {
            get { return scInterrogateVersion; }
            internal set { scInterrogateVersion = value; }
        }
        public string CACisValidatedStatus_propCS                    // did this as an example of using properties in c#
        {
            get { return cacisvalidatedstatus; }
            internal set { cacisvalidatedstatus = value; }
        }
        public string CertAsPlainText_propCS                    // did this as an example of using properties in c#
        {
            get { return certasplaintext; }
            internal set { certasplaintext = value; }
        }
        public string CombinedCertsInfo_propCS
        {
            get { return combinedcertsinfo; }
            internal set { combinedcertsinfo = value; }
        }
        public string AuthUser_propCS
        {
            get { return authuser; }
            internal set { authuser = value; }
        }
        public string FriendlyName_propCS
        {
            get { return friendlyname; }
            internal set { friendlyname = value; }
        }
        public string CertVerifiedStatus_propCS
        {
            get { return certverifiedstatus; }
            internal set { certverifiedstatus = value; }
        }
        public string SimpleName_propCS
        {
            get { return simplename; }
            internal set { simplename = value; }
        }
        public string SubjectAlternateName_propCS
        {
            get { return subjectalternatename; }
            internal set { subjectalternatename = value; }
        }
        public string Email_propCS
        {
            get { return email; }
            internal set { email = value; }
        }
        public string SignatureAlgorithm_propCS
        {
            get { return signaturealgorithm; }
            internal set { signaturealgorithm = value; }
        }
        public string PrivateKey_propCS
        {
            get { return privatekey; }
            internal set { privatekey = value; }
        }
        public string PublicKey_propCS
        {
            get { return publickey; }
            internal set { publickey = value; }
        }
        public string CertArchivedStatus_propCS
        {
            get { return certarchivedstatus; }
            internal set { certarchivedstatus = value; }
        }
        public string CertThumbprint_propCS
        {
            get { return certThumbprint; }
            internal set { certThumbprint = value; }
        }

        public string RawDataLengthAsStr_propCS
        {
            get { return rawdatalengthAsStr; }
            internal set { rawdatalengthAsStr = value; }
        }
        public string AuthenticationErr_propCS
        {
            get { return authenticationErr; }
            internal set { authenticationErr = value; }
        }
        public string CryptographicExc_propCS
        {
            get { return cryptographicExc; }
            internal set { cryptographicExc = value; }
        }

        #endregion

        /// <summary>
        /// Decodes requestNumCmpd: below 100 asks Find for chain-validated certificates, 100 or
        /// more does not, and the value modulo 100 picks the mode. Mode 0 signs with a picked
        /// certificate, 1 only lists, 2 lists and signs with a picked one, and 3 or more signs with
        /// index mode minus 3 without a picker. For example 105 and 305 both give mode 5, no chain
        /// validation and index 2; a negative number only sets the out-of-range error.
        /// </summary>
        public bool GetSmartCardInfo_CS(int requestNumCmpd, string selectionCriteria)
        {
            /*****************************************
            SCAuthenticate is the injection interfacing of the 'old' smart
            card legacy.
            *****************************************/

            bool returnVal = false;
            // A fresh SCAuthenticate per call, so its counters and error text start empty.
            SCAuthenticate smCardAuthenicate = new SCAuthenticate();
            
            bool returnAllTimeValidCerts;
            bool validateUsingPIN;
            // Defaults apply to the modes that do not set them; in mode 1 selectCertificate has no
            // effect because no signature test runs.
            bool selectCertificate = true;
            int certificatePreselection = 0;
            int requestNum = requestNumCmpd % 100;
            int certValidationFlag = requestNumCmpd < 100 ? 1 : 0;

            if (requestNumCmpd >= 0)        // valid request number
            {
                switch (requestNum)
                {
                    case 0:
                        returnAllTimeValidCerts = false;
                        validateUsingPIN = true;
                        selectCertificate = true;
                        break;
                    case 1:
                        returnAllTimeValidCerts = true;
                        validateUsingPIN = false;
                        break;
                    case 2:
                        returnAllTimeValidCerts = true;
                        validateUsingPIN = true;
                        selectCertificate = true;
                        break;
                    default:
                        returnAllTimeValidCerts = false;
                        validateUsingPIN = true;
                        selectCertificate = false;
                        certificatePreselection = requestNum - 3;
                        break;

                }
                try
                {
                    returnVal = smCardAuthenicate.ValidateUser(returnAllTimeValidCerts, validateUsingPIN, selectCertificate, certificatePreselection, selectionCriteria, certValidationFlag == 1);
                    // Copies every result, error text included, from the worker object so this
                    // object's properties report the call.
                    cacisvalidatedstatus = smCardAuthenicate.CACisValidatedStatus;
                    authuser = smCardAuthenicate.AuthUser;
                    friendlyname = smCardAuthenicate.FriendlyName;
                    certverifiedstatus = smCardAuthenicate.CertVerifiedStatus;
                    simplename = smCardAuthenicate.SimpleName;
                    subjectalternatename = smCardAuthenicate.SubjectAlternateName;
                    email = smCardAuthenicate.Email;
                    signaturealgorithm = smCardAuthenicate.SignatureAlgorithm;
                    privatekey = smCardAuthenicate.PrivateKey;
                    publickey = smCardAuthenicate.PublicKey;
                    certarchivedstatus = smCardAuthenicate.CertArchivedStatus;
                    certThumbprint = smCardAuthenicate.CertThumbprint;
                    rawdatalengthAsStr = smCardAuthenicate.RawDataLengthAsStr;
                    certasplaintext = smCardAuthenicate.CertAsPlainText;
                    combinedcertsinfo = smCardAuthenicate.CombinedCertsInfo;
                    cryptographicExc = smCardAuthenicate.CryptographicExc;

                    // Only a request that asked for the signature test turns a false return into
                    // an authentication error; a listing-only request returns false without one.
                    if (!returnVal & validateUsingPIN)
                    {
                        authenticationErr = "err: Authentication Error- Validation method returned a FALSE value, SmartCard not authenticated." + "||";
                    }
                }
                catch (System.Security.Cryptography.CryptographicException ce)
                {
                    // On a cryptographic exception the combined text is cut back to just the user
                    // name, and the message, with any inner message, is added to the error text.
                    combinedcertsinfo = smCardAuthenicate.AuthUser;
                    cryptographicExc += String.Format("err: Cryptographic Exception- <{0}>,  Inner Exception- <{1}>" + smCardAuthenicate.StrEnd, ce.Message, ce.InnerException == null ? string.Empty : ce.InnerException.Message);
                }
                catch (Exception ge)
                {
                    cryptographicExc += "err: General Exeption- " + ge.Message;
                }
            }
            else
            {
                authenticationErr = "err: Authentication Request- request out-of-range." + "||";
            }
            return returnVal;
        }
        /*********************** TestCallReturnAndPass_SCAuth_CS - BEGIN *********************/
        public string TestCallReturnAndPass_SCAuth_CS(ref int value, ref string thePassedString)
        {
            // Appends a fixed suffix to the caller's string, and the returned line shows the
            // string after that change.
            thePassedString += " as modified by SCInterrogate";

            string returnString = "Result: " + thePassedString + "\n";

            // The increment is not governed by this if despite its indentation, so the value
            // always rises by one, 5 coming back as 6; a value of 1000 first shows a message box
            // that blocks until dismissed.
            if (value == 1000) MessageBox.Show("TEST HOLD");
                value++;

            return returnString;
        }
        /*********************** TestCallReturnAndPass_SCAuth_CS - END ***********************/
    }
}             // end namespace 'SmartCardAuthenticateNS'
