/*
 * Runs one request, passed as a single newline-separated string, on a background thread and hands
 * its text result to another process through named kernel objects. The first field is an id
 * appended to every object name: a mutex held while the request runs, a semaphore whose existence
 * shows that a reader is waiting, a semaphore created here for the length of the send, and an
 * outbound pipe. The second field picks the handler, either the singleton instrument communication
 * model or a new smart card interrogator. Error results begin with "err:", and an empty result is
 * sent as the text "<blank>".
 */
using System;
using System.IO;
using System.ServiceModel;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using System.IO.Pipes;
using System.Runtime.InteropServices;

namespace CSharpInjectionEntryNS
{
        public class InjectionEntry
        {
            // Do NOT change the function name or its signature w/out having
            // the corresponding values in the  
            // InjectionEntryPoint has been updated to be consistent
            private static int EntryPoint(String theCompoundArgs)
            {
                // The request runs on a separate thread so this call returns at once; the value
                // 101 reports only that the thread was started, and the real result travels
                // through the named mutex and pipe.
                Thread ExecutionThread = new Thread(() => EntryPointExecutionThread(theCompoundArgs));
                ExecutionThread.Start();

                return 101;
            }

            /// <summary>
            /// After splitting, field 0 is the id, field 1 the request name and fields from 2 on
            /// are the request's own arguments; for example the fields 7, GetIACinstrument_Data, 0,
            /// 1 and 5000 give id 7, instrument 0, call type 1 and a 5000 ms timeout.
            /// </summary>
            private static void EntryPointExecutionThread(String theCompoundArgs)
            {
                String theResult = "";
                String[] argument = theCompoundArgs.Split('\n');

                // Index 0 is skipped so the id keeps its text; every later field equal to
                // "<blank>" becomes the empty string, so a request can carry an empty argument
                // such as empty smart card selection criteria.
                for (int i = 1; i < argument.Length; i++)
                {
                    if (argument[i] == "<blank>") argument[i] = "";
                }


                if (argument.Length > 0) // we need to have a mutex for blocking
                {
                    // Named from the id and owned by this thread when this call creates it; it is
                    // released only once the result is ready, just before the send.
                    Mutex thisInjectionHold = new Mutex(true, "managedResultHold_" + argument[0]);

                    // Default reply, kept when the request name matches neither handler or when
                    // there is no request name at all.
                    theResult = "err:Problem with non-existent request passed to the injection method.";

                    if (argument.Length >= 2)
                    {

                        if (argument[1] == "TestCallReturnAndPass_ICModel_CS" || argument[1] == "GetIACinstrument_Data")
                        {
                            theResult = "err:Problem with IacCommModel argument number passed to the injection method.";

                            int iacInstrumentSelected;
                            int callType;
                            int timeOut;

                            // The instrument requests need at least five fields, and fields 2 to 4
                            // must parse as integers; otherwise control jumps straight to the send
                            // step with the argument error already set.
                            if (argument.Length < 5 || !int.TryParse(argument[2], out iacInstrumentSelected) ||
                                                       !int.TryParse(argument[3], out callType)             ||
                                                       !int.TryParse(argument[4], out timeOut))
                            {
                                goto AllReturnsLocationReference;
                            }

                            // One shared instance, so the connection, selected instrument and last
                            // XML data left by one request are what later requests see.
                            BrisaRo.IacCommModel iac = BrisaRo.IacCommModel.getSingletonInstance;

                            if (argument[1] == "TestCallReturnAndPass_ICModel_CS")
                            {
                                string testMsg;
                                // An optional sixth field is the test message; it is passed by
                                // reference, so the reply shows it as the model changed it,
                                // together with the call count.
                                if (argument.Length == 6)
                                {
                                    testMsg = argument[5];
                                }
                                else
                                {
                                    testMsg = "[--NO MESSAGE PASSED--]";
                                }

                                int numIACcalls = 0;

                                theResult = "  " +
                                    iac.TestCallReturnAndPass_ICModel_CS(ref numIACcalls, ref testMsg)
                                    + "\n  Modified argument: " + testMsg +
                                      "\n  Num IAC calls: " + numIACcalls.ToString();
                            }

                            if (argument[1] == "GetIACinstrument_Data")
                            {
                                // Cleared so that a call type which sets nothing, for example when
                                // not connected, ends up sent as "<blank>".
                                theResult = "";
                                switch (callType)
                                {
                                    case 0:         // GetClientGUID
                                        // The GUID is read only after selecting the requested
                                        // instrument and running the connect command.
                                        iac.InstrumentGSIEnumSelect_CS(iacInstrumentSelected);
                                        iac.OnConnectCommandExecute_CS();                       
                                        theResult = iac.ClientGUID_propCS;
                                        break;
                                    case 1:         // GetVersion
                                        theResult = iac.IacCommModelVersion_propCS;
                                        break;
                                    case 2:         // GetCustXMLdata
                                        bool getXMLdataLoopEntry = true;
                                        Stopwatch timerToComplete = new Stopwatch();
                    
                                        // Needs an existing connection to the same instrument the
                                        // request names; the data request is then sent and its
                                        // answer polled for.
                                        if (iac.ConnectedState_propCS)
                                        {
                                            string instrumentGSIarg0 = iac.GetInstrumentGsiEnumAsString_CS(iacInstrumentSelected);
                                            if (instrumentGSIarg0 == iac.GetInstrumentGSIEnumAsString_propCS)
                                            {
                                                iac.OnRequestDataCommandExecute_CS();
                                                timerToComplete.Start();
                        
                                                // Polls every 50 ms until XML data of nonzero length
                                                // appears or the stopwatch reaches timeOut; with
                                                // timeOut 1000 that is about 20 checks, and a
                                                // timeout of zero or less ends after the first check
                                                // that finds no data.
                                                while (getXMLdataLoopEntry)
                                                {
                                                    // each loop spends at least 50ms   
                                                    Thread.Sleep(50);
                        
                                                    if (iac.XmlDataStringLength_propCS > 0)
                                                    {
                                                        theResult = iac.XmlDataString_propCS;
                                                        getXMLdataLoopEntry = false;
                                                    }
                                                    else if (timerToComplete.ElapsedMilliseconds >= timeOut)
                                                    {
                                                        theResult = "err:Time out";
                                                        getXMLdataLoopEntry = false;
                                                    }
                                                }
                                            }
                                            else theResult = "err:Incorrect Device Connected";
                                        }
                                        else theResult = "err:No Connection";
                                        break;
                                    case 3:         // GetLastXMLdata
                                        // Returns the XML data already held by the model without a
                                        // new request, but only when the named instrument is the
                                        // selected one; a mismatch yields an empty result.
                                        string instrumentGSIarg1 = iac.GetInstrumentGsiEnumAsString_CS(iacInstrumentSelected);
                                        if (instrumentGSIarg1 == iac.GetInstrumentGSIEnumAsString_propCS)
                                            theResult = iac.XmlDataString_propCS;
                                        else theResult = "";
                                        break;
                                    case 4:         // selectedInstrumentGSIunitEnum_Get
                                        theResult = iac.GetInstrumentGSIEnumAsString_propCS;
                                        break;
                                    case 5:         // selectedInstrumentVersion_Get
                                        if (iac.ConnectedState_propCS)
                                            theResult = iac.InstrumentVersionAsString_propCS;
                                        break;
                                    case 6:         // SerialNumber
                                        if (iac.ConnectedState_propCS)
                                            theResult = iac.SerialNumber_propCS;
                                        break;
                                    case 7:         // IDPasssed and Executed...
                                        // Without a connection the result stays empty; otherwise
                                        // the session is cleared and the XML data string is read
                                        // after that command.
                                        if (!iac.ConnectedState_propCS)
                                        {
                                            break;
                                        }
                        
                                        iac.OnClearSessionCommandExecute_CS();
                                        theResult = iac.XmlDataString_propCS;
                                        break;
                                    case 8:         // Can the IAC commands be executed...
                                        // Disconnects only when the model reports its commands can
                                        // execute; otherwise nothing is set and "<blank>" is sent.
                                        if (iac.CanCommandsExecute_CS())
                                        {
                                            iac.OnDisconnectCommandExecute_CS();
                                            theResult = "IAC disconnected";
                                        }
                                        break;
                                    case 9:         // 'GetInstrumentGSIEnumAsString' unique point - for testing instances
                                        theResult = iac.GetInstrumentGsiEnumAsString_CS(iacInstrumentSelected);
                                        break;
                                    default:
                                        theResult = "err:GetIACinstrument_Data 'CallType' out of range";
                                        break;
                                }
                            }
                        }

                        // The smart card requests need at least four fields, an integer in field 2
                        // and a string in field 3; a non-integer field 2 leaves the argument error
                        // in place.
                        if (argument[1] == "TestCallReturnAndPass_SCAuth_CS" || argument[1] == "GetSmartCardInfo_CS")
                        {
                            theResult = "err:Problem with SmartCard argument number passed to the injection method.";

                            if (argument.Length >= 4)
                            {
                                // A new interrogator per request, so unlike the instrument model
                                // no state carries over between requests.
                                SmartCardAuthenticateNS.SCInterrogate scAuthentication = new SmartCardAuthenticateNS.SCInterrogate();

                                int numScAuth = 0;
                                
                                // Field 3 is passed by reference, so the reply reports the text as
                                // the test method changed it, along with the incremented number.
                                if (argument[1] == "TestCallReturnAndPass_SCAuth_CS" && int.TryParse(argument[2], out numScAuth))
                                    theResult = scAuthentication.TestCallReturnAndPass_SCAuth_CS(ref numScAuth, ref argument[3]) +
                                        "\n  Modified value (original+1): " + numScAuth.ToString() +
                                        "\n  Modified argument: " + argument[3];

                                int requestNumCmpd;

                                // Field 2 is the compound request number decoded by the
                                // interrogator and field 3 the selection criteria; on failure the
                                // authentication error is sent, or the collected exception text
                                // when there is none.
                                if (argument[1] == "GetSmartCardInfo_CS" && int.TryParse(argument[2], out requestNumCmpd))
                                {
                                    theResult = "err:Problem with 'GetSmartCardInfo_CS' request passed to injection method.";
                                    if (scAuthentication.GetSmartCardInfo_CS(requestNumCmpd, argument[3]))
                                    {
                                        theResult = scAuthentication.CombinedCertsInfo_propCS;
                                    }
                                    else
                                    {
                                        theResult = scAuthentication.AuthenticationErr_propCS;
                                        if (theResult == "") 
                                            theResult = scAuthentication.CryptographicExc_propCS;
                                    }
                                }
                            }
                        }
                    }

                    // Reached by normal flow and by the goto; an empty result is replaced by the
                    // marker text so the reply is never empty.
                    AllReturnsLocationReference: // if we get no argument[1] where request originally ends up at ...
                    if (theResult == "") theResult = "<blank>";

                    Semaphore clientWaitingWithMutex;

                    // The result is sent only when the other side has already created this
                    // semaphore; the handle opened here is just a check and is closed at once,
                    // while the else branch releases the mutex and drops the result.
                    if (Semaphore.TryOpenExisting("sendManagedResult_" + argument[0], out clientWaitingWithMutex))
                    {
                        clientWaitingWithMutex.Dispose();

                        try
                        {
                            // The mutex is released and disposed before the pipe server exists, so
                            // anything waiting on it wakes before the pipe can be connected to.
                            thisInjectionHold.ReleaseMutex();
                            thisInjectionHold.Dispose();        // we're done with it now...

                            // Named semaphore with one free slot, kept open for the whole send and
                            // disposed in the finally block.
                            Semaphore ourSemaphore = new Semaphore(1, 1, "dataWaitingToBeSent_" + argument[0]);

                            try {

                                // Outbound-only pipe; WaitForConnection has no timeout, so this
                                // background thread blocks until a client connects.
                                NamedPipeServerStream pipeServer = new NamedPipeServerStream("ManagedResultPipe_" + argument[0], System.IO.Pipes.PipeDirection.Out);

                                pipeServer.WaitForConnection();

                                try
                                {
                                    using (StreamWriter sw = new StreamWriter(pipeServer))
                                    {
                                        // AutoFlush pushes the text through as it is written;
                                        // disposing the writer also closes the pipe, which gives
                                        // the reader end of data.
                                        sw.AutoFlush = true;
                                        sw.Write(theResult);

                                        sw.Close();
                                        sw.Dispose();
                                    }
                                }
                                catch (IOException e)
                                {
                                    // Send and pipe errors are shown in a message box, which
                                    // blocks this thread until it is dismissed.
                                    MessageBox.Show("err: result send- " + e.Message);
                                }

                            }
                            catch (IOException e) 
                            {
                                MessageBox.Show("err: result pipe creation- " + e.Message + "\n\nMutex# " + argument[0]); 
                            }
                            finally { ourSemaphore.Dispose(); }
                        }
                        catch (SemaphoreFullException)
                        {
                        }
                    }
                    else
                    {
                        thisInjectionHold.ReleaseMutex();
                        thisInjectionHold.Dispose();        // we're done with it now...
                    }
                }
            }
        }
}
