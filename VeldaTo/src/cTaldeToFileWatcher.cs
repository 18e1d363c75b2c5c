/*
 * Watches a scan folder for request files and claims each one by renaming it to a .yyy extension.
 * It then loads the file into a cXMLRequest and queues it, and a timer hands one queued request
 * per tick to the OnRequest delegate. Files arrive through the FileSystemWatcher handlers for
 * Created, Changed and Renamed, or through an explicit Forced_File_Detection scan; all three apply
 * similar extension, queue-depth and lifetime-count limits. When the lock is engaged,
 * TransactionInProcess is cleared only by OnResponse or GenerateErrorAnswerFile, so the timer
 * dispatches nothing further until one of them runs. Files that fail to load, are missing or are
 * refused get an error answer instead of reaching OnRequest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using TaldeTo;
using System.Diagnostics;
using System.Timers;

namespace VeldaTo
{
    public class cTaldeToFileWatcher
    {

        /// <summary>
        /// Supplies the scan folder, the request and answer extensions and the autoscan setting,
        /// all read throughout this class.
        /// </summary>
        public cXMLLogon XMLLogon;

        /// <summary>
        /// Invoked from the timer tick with each dequeued request, together with XMLLogon.
        /// </summary>
        public delOnRequest OnRequest;
        /// <summary>
        /// Invoked just before each accepted request is pushed, so the arrival is reported before
        /// anything can dequeue it.
        /// </summary>
        public delOnQueue OnQueue;
        /// <summary>
        /// Path of the logon file, passed to the credential check so that each file event is
        /// weighed against that file.
        /// </summary>
        public string XMLLogon_Filename = "";


        /// <summary>
        /// Identity of this watcher instance, used in the credential check; Forced_File_Detection
        /// fills the user name from XMLLogon when it is blank.
        /// </summary>
        public string InstanceUserName = "";
        public string InstanceClientId = "";


        public delLog _Log = null;

        public delShowMessage _ShowMsg = null;

        /// <summary>
        /// Filled by the two file-event handlers and by Forced_File_Detection, and drained one
        /// element per tick by FileHandler_Elapsed.
        /// </summary>
        public cFileProcessingQueue RequestQueue = new cFileProcessingQueue();
        /// <summary>
        /// Raised before a request is handed to OnRequest when the lock is engaged. While it is
        /// set, timer ticks are skipped, and a MaxQueueDepth of 1 refuses newly arriving files.
        /// </summary>
        public bool TransactionInProcess = false;
        /// <summary>
        /// Per-thread flag that GenerateUnqueuedErrorAnswerFile raises so that the error answer it
        /// writes leaves TransactionInProcess untouched. Because it is thread-static, it only
        /// affects calls made on the thread that set it.
        /// </summary>
        [ThreadStatic]
        private static bool KeepTransactionLock;
        /// <summary>
        /// When true, or when MaxQueueDepth is 1, at most one request is outstanding with OnRequest
        /// at a time.
        /// </summary>
        public bool ProtectAgainstSimultaneousFileDrops = true;


        public FileSystemWatcher Watcher = null;
        /// <summary>
        /// Ticks every 1000 ms into FileHandler_Elapsed; it is enabled only in the same branch that
        /// builds the watcher.
        /// </summary>
        public System.Timers.Timer FileHandler;
        /// <summary>
        /// These four retry settings are passed unchanged to every cXMLRequest this class creates.
        /// </summary>
        public int ReadAttemptMax;
        public int ReadAttemptDelay;

        public int ReadAttemptMax100;
        public int ReadAttemptDelay100;

        /// <summary>
        /// Caps both the current queue length and TotalQueueRequests. TotalQueueRequests counts
        /// every file claimed over the life of the instance, including rejected ones and ones that
        /// failed to load, and no shown code decreases it.
        /// </summary>
        public int MaxQueueRequests = 1000000;
        public int TotalQueueRequests = 0;
        /// <summary>
        /// A value of 0 means no depth limit; the acceptance checks in the handlers show how other
        /// values are applied.
        /// </summary>
        public int MaxQueueDepth = 0;


        public cTaldeToFileWatcher(string xmllogon_filename, cXMLLogon xmllogon, string instanceUserName, string instanceClientId, bool protectagainstsimultaneousfiledrops, delOnRequest onrequest, delOnQueue onqueue, int readAttemptMax, int readAttemptDelay, int readAttemptMax100, int readAttemptDelay100, int maxQueueDepth, delLog log = null, bool DeleteXMLLogonAfterLoad = false, delShowMessage showmsg = null, int MaxRequests = 1000000)
        {

            this.MaxQueueRequests = MaxRequests;
            this.MaxQueueDepth = maxQueueDepth;

            this.ReadAttemptMax = readAttemptMax;
            this.ReadAttemptDelay = readAttemptDelay;

            this.ReadAttemptMax100 = readAttemptMax100;
            this.ReadAttemptDelay100 = readAttemptDelay100;


            this.InstanceUserName = instanceUserName;
            this.InstanceClientId = instanceClientId;



            _Log = log;
            _ShowMsg = showmsg;
            Log("Initializing cTaldeToFileWatcher Class", false);

            this.ProtectAgainstSimultaneousFileDrops = protectagainstsimultaneousfiledrops;
            this.Log("Protection Against Simultaneous File Drops " + (protectagainstsimultaneousfiledrops == true ? "Engaged" : "Disabled"), false);

            this.XMLLogon_Filename = xmllogon_filename;


            this.XMLLogon = xmllogon;



            // The logon file on disk is removed only after it has been stored, and the in-memory
            // cXMLLogon stays in use for every later check.
            if (DeleteXMLLogonAfterLoad == true)
            {
                this.XMLLogon.Delete(xmllogon_filename);
            }



            this.OnRequest = onrequest;
            this.OnQueue = onqueue;


            this.FileHandler = new System.Timers.Timer(1000);
            // Removing the handler before adding it keeps it attached once; removing a handler
            // that was never attached does nothing.
            this.FileHandler.Elapsed -= this.FileHandler_Elapsed;
            this.FileHandler.Elapsed += this.FileHandler_Elapsed;

            // Both the watcher and the timer start only in this branch. With autoscan off, nothing
            // is ever dispatched, and Forced_File_Detection returns false because Watcher stays
            // null.
            if (cUtilities.safe_str_to_bool(this.XMLLogon.autoscan, true) == true)
            {
                this.Log("XMLLogon Autoscan is true", false);
                this.Watcher = new FileSystemWatcher();
                string scandir = this.XMLLogon.FullPathToScans;
                this.Log("Watching for Requests on Folder : " + scandir, false);
                this.Watcher.Path = scandir;
                // The filter narrows events to the request extension, though every handler
                // rechecks the extension itself.
                this.Watcher.Filter = "*." + this.XMLLogon.infile_ext;
                this.Watcher.NotifyFilter = NotifyFilters.FileName;
                this.Watcher.Created -= this.OnFileEvent;
                this.Watcher.Created += this.OnFileEvent;

                this.Watcher.Changed -= this.OnFileEvent;
                this.Watcher.Changed += this.OnFileEvent;


                this.Watcher.Renamed -= this.OnFileRenameEvent;
                this.Watcher.Renamed += this.OnFileRenameEvent;


                this.Log("File Watcher Activated", false);


                // Events are raised only from here on, after all handlers are attached.
                this.Watcher.EnableRaisingEvents = true;

                this.FileHandler.Enabled = true;  // this invokes "tick" events every 1000 ms to check the file processingqueue for pending items.

            }
            else
            {
                this.Log("Not Watching for Request Files : AutoScan set to false", false);
            }

        }



        /// <summary>
        /// Forwards to the optional _Log delegate and does nothing when none was supplied; every
        /// call in this class passes false for deleteafter.
        /// </summary>
        private void Log(string message, bool deleteafter = false)
        {
            if (this._Log != null)
            {
                this._Log(message, deleteafter);
            }
        }

        
        /// <summary>
        /// Logs the Description of each queued request from front to back; an empty queue logs
        /// nothing at all.
        /// </summary>
        private void DumpQueue()
        {

            int qcount = this.RequestQueue.Elements.Count;
            if (qcount > 0)
            {
                this.Log("Request Queue Dump", false);
                this.Log("-----------------", false);
                for (int i = 0; i < qcount; i++)
                {
                    this.Log(this.RequestQueue.Elements.ElementAt(i).XmlRequest.Description(), false);

                }
                this.Log("-----------------", false);
            }


        }



        /// <summary>
        /// Forwards to the optional _ShowMsg delegate and does nothing when it is null.
        /// </summary>
        private void ShowMessage(string message)
        {
            if (this._ShowMsg != null)
            {
                this._ShowMsg(message);
            }
        }


        /// <summary>
        /// Claims a file renamed into the folder by renaming it again to .yyy, then loads it and
        /// either queues it or refuses it as busy. Any exception is logged and swallowed, so one
        /// bad event does not stop the watcher.
        /// </summary>
        private void OnFileRenameEvent(object sender, RenamedEventArgs e)
        {

            try
            {
                Log("OnFileRenameEvent(" + e.Name + ") : " + e.ChangeType.ToString(), false);
                Log("OnFileRenameEvent Count=" + this.RequestQueue.Elements.Count.ToString() + ", MaxQueue=" + this.MaxQueueRequests.ToString() + ", TotalQueueRequests=" + this.TotalQueueRequests.ToString(), false);


   
                // When either limit is already reached, the renamed file is left where it is with
                // its request extension, and only a log line is written.
                if ( (this.RequestQueue.Elements.Count < this.MaxQueueRequests  ) && (this.TotalQueueRequests < this.MaxQueueRequests))
                {


                    this.Log("OnFileRenameEvent(" + e.Name + ") : Comparing to YYY", false);

                    // This class's own renames to .yyy raise Renamed events that arrive here;
                    // skipping them stops a file that is already claimed from being handled twice.
                    if (!(e.Name.ToUpper().Contains(".YYY")))
                    {

                        this.Log("Checking filename " + e.Name.ToUpper() + " ends with " + this.XMLLogon.infile_ext.ToUpper(), false);


                        if (e.Name.ToUpper().EndsWith("." + this.XMLLogon.infile_ext.ToUpper()))   // we only care about request files
                        {
                            // OK, new plan, Just rename the file to us (anything) and change it's extension to YYY
                            // by doing this, we seal ownership of the processing.

                            if (System.IO.File.Exists(Path.Combine(this.Watcher.Path, e.Name)))
                            {




                                // Only the instance whose credentials match acts on the file; any
                                // other instance leaves it untouched for the watcher it belongs
                                // to.
                                if (cXMLLogon.NewTrxHasSameCrentialsAsPreviousTrx(this.XMLLogon_Filename, this.InstanceClientId, this.InstanceUserName, this.Log))
                                {
                                    this.Log("OnFileRenameEvent - Credentials Match.  This instance of file watcher should respond to this file event.", false);

                                    // OK.  This instance of file watcher is the one responsible for handling this event

                                    cXMLRequest xmlrequest = new cXMLRequest(this.Log, this.ReadAttemptMax, this.ReadAttemptDelay, this.ReadAttemptMax100, this.ReadAttemptDelay100);

                                    // The count rises before the load, so files that fail to load
                                    // or are later refused still use up MaxQueueRequests.
                                    string newfilename = cUtilities.SafeFileRename(System.IO.Path.Combine(this.Watcher.Path, e.Name), System.IO.Path.Combine(this.Watcher.Path, Path.ChangeExtension(e.Name, "yyy")), this.Log);
                                    this.TotalQueueRequests++;
                                    this.Log("OnFileRenameEvent - Request File Renamed from " + System.IO.Path.Combine(this.Watcher.Path, e.Name) + " to " + newfilename, false);
                                    // An empty string from Load means success; any other text
                                    // becomes the description in the error answer.
                                    string loaderror = xmlrequest.Load(newfilename);
                                    if (loaderror.Length == 0)
                                    {
                                        this.Log("OnFileRenameEvent - Max Queue Depth = " + this.MaxQueueDepth.ToString(), false);
                                        this.Log("OnFileRenameEvent - Current Queue Depth = " + this.RequestQueue.Elements.Count().ToString(), false);
                                        this.Log("OnFileRenameEvent - TransactionInProcess = " + (this.TransactionInProcess == true ? "True" : "False"), false);

                                        this.Log("", false);
                                        // MaxQueueDepth 0 accepts any file, 1 accepts only while
                                        // no transaction runs, and 3 accepts while fewer than 2
                                        // requests are queued. TotalQueueRequests already includes
                                        // this file: with MaxQueueRequests 5 and four earlier
                                        // files it is now 5, so 5 < 5 fails and this file goes to
                                        // HandleFullQueueEvent.
                                        if (
                                            (
                                            (this.MaxQueueDepth == 0)
                                            ||
                                            (this.MaxQueueDepth == 1 && (this.TransactionInProcess == false))
                                            ||
                                            (this.RequestQueue.Elements.Count() < (this.MaxQueueDepth - 1))  // the "-1" is because there is a lock held while a Q entry is being handled.
                                            )
                                            &&
                                            (this.TotalQueueRequests < this.MaxQueueRequests)
                                            )
                                        {


                                            this.OnQueue();    // log the queue event before we push it onto the queue (so as to log the fact the queue recevied a request file before anything else might happen

                                            this.RequestQueue.Push(newfilename, xmlrequest);
                                            this.Log("OnFileRenameEvent - Request File : " + newfilename + " pushed onto queue due to rename.", false);
                                            this.Log("OnFileRenameEvent - The Queue now contains " + this.RequestQueue.Elements.Count.ToString() + " request(s)", false);
                                            this.DumpQueue();
                                        }
                                        else
                                        {
                                            // A refused file gets a busy error answer and its
                                            // claimed file is deleted, without OnResponse being
                                            // called.
                                            this.HandleFullQueueEvent(newfilename, xmlrequest, "OnFileRenameEvent");

                                        }
                                    }
                                    else
                                    {
                                        this.Log("Request File : " + newfilename + " : Load Error : " + loaderror, false);

                                        // The error answer is named after the .yyy file with the
                                        // answer extension, and any running transaction's lock is
                                        // kept.
                                        this.GenerateUnqueuedErrorAnswerFile(newfilename, "OnRename() : " + loaderror);
                                    }
                                }
                                else
                                {
                                    this.Log("OnFileRenameEvent - Credentials Do Not Match.  Let another watcher handle this file event.", false);

                                }


                            }
                            else
                            {
                                // An error answer for a file that has vanished is written only
                                // when the credentials match, so watchers for other identities
                                // stay silent.
                                this.Log("OnFileRenameEvent - Request File : " + System.IO.Path.Combine(this.Watcher.Path, e.Name) + " does not exist at time of loading into the queue (rename).", false);
                                if (cXMLLogon.NewTrxHasSameCrentialsAsPreviousTrx(this.XMLLogon_Filename, this.InstanceClientId, this.InstanceUserName, this.Log))
                                {
                                    this.GenerateUnqueuedErrorAnswerFile(System.IO.Path.Combine(this.Watcher.Path, e.Name), "OnRename() : request file does not exist");
                                }
                            }
                        }
                        else
                        {
                            this.Log("OnFileRenameEvent - File : " + System.IO.Path.Combine(this.Watcher.Path, e.Name) + " does not end in " + this.XMLLogon.infile_ext.ToUpper(), false);
                        }
                    }
                    else
                    {

                        this.Log("OnFileRenameEvent - Skipping .YYY file rename event", false);

                    }

                }
                else
                {
                    this.Log("OnFileRenameEvent -  Queue Full", false);
                }


            }
            catch (Exception ex)
            {
                this.Log("Exception in FileWatcher.OnFileRenameEvent : " + ex.Message, false);
                this.Log("Stack Trace : " + ex.StackTrace.ToString(), false);

            }

        }






        /// <summary>
        /// Handles Created and Changed events with the same claim, load and queue steps as the
        /// rename handler. It has no .YYY skip and no lifetime check after the increment; the
        /// extension test alone keeps .yyy files out, unless the request extension is itself yyy.
        /// </summary>
        private void OnFileEvent(object sender, FileSystemEventArgs e)
        {

            try
            {
                Log("OnFileEvent(" + e.Name + ") : " + e.ChangeType.ToString(), false);
                Log("OnFileEvent - RequestQueue = " + this.RequestQueue.Elements.Count.ToString(), false);
                Log("OnFileEvent - Max Queue Depth = " + this.MaxQueueDepth.ToString(), false);
                Log("OnFileEvent - TotalQueueRequests = " + this.TotalQueueRequests.ToString(), false);

                // When either limit is reached, the event is dropped and the file keeps its
                // request extension for a later event or forced scan.
                if ((this.RequestQueue.Elements.Count < this.MaxQueueRequests) && (this.TotalQueueRequests < this.MaxQueueRequests))
                {
                    this.Log("OnFileEvents - Test Passed", false);
                    if (e.Name.ToUpper().EndsWith("." + this.XMLLogon.infile_ext.ToUpper()))   // we only care about request files
                    {
                        this.Log("OnFileEvents - Renamed File [" + e.Name + "] ends with the XMLLogon defined InFile_Extension [" + this.XMLLogon.infile_ext + "]", false);

                        // On a mismatch the file is left alone, for the watcher whose credentials
                        // match.
                        if (cXMLLogon.NewTrxHasSameCrentialsAsPreviousTrx(this.XMLLogon_Filename, this.InstanceClientId, this.InstanceUserName, this.Log))
                        {
                            this.Log("OnFileEvents - New Transaction Has Same Crentials As Previous Transaction (or there is no Previous Transaction)", false);

                            cXMLRequest xmlrequest = new cXMLRequest(this.Log, this.ReadAttemptMax, this.ReadAttemptDelay, this.ReadAttemptMax100, this.ReadAttemptDelay100);
                          
                            if (System.IO.File.Exists(System.IO.Path.Combine(this.Watcher.Path, e.Name)))
                            {
                                this.Log("OnFileEvents - " + System.IO.Path.Combine(this.Watcher.Path, e.Name) + " exists", false);

                                // Renaming to .yyy claims the file before it is read, and
                                // TotalQueueRequests counts it from here on whether or not it is
                                // queued.
                                string newfilename = cUtilities.SafeFileRename(System.IO.Path.Combine(this.Watcher.Path, e.Name), System.IO.Path.Combine(this.Watcher.Path, Path.ChangeExtension(e.Name, "yyy")), this.Log);
                                this.TotalQueueRequests++;
                                this.Log("OnFileEvent - Request File Renamed from " + System.IO.Path.Combine(this.Watcher.Path, e.Name) + " to " + newfilename, false);
                                string loaderror = xmlrequest.Load(newfilename);
                                if (loaderror.Length == 0)
                                {
                                    this.Log("OnFileEvent - Max Queue Depth = " + this.MaxQueueDepth.ToString(), false);
                                    this.Log("OnFileEvent - Current Queue Depth = " + this.RequestQueue.Elements.Count().ToString(), false);
                                    this.Log("OnFileEvent - TransactionInProcess = " + (this.TransactionInProcess == true ? "True" : "False"), false);


                                    // Depth rule: 0 means unlimited, and 1 requires that no
                                    // transaction is running. Larger values allow at most
                                    // MaxQueueDepth minus one waiting requests; for example, 4
                                    // allows up to 3.
                                    if(
                                        (this.MaxQueueDepth == 0)
                                        ||
                                        (this.MaxQueueDepth == 1 && (this.TransactionInProcess == false) )
                                        ||
                                        (this.RequestQueue.Elements.Count() < (this.MaxQueueDepth - 1))  // the "-1" is because there is a lock held while a Q entry is being handled.
                                        )
                                    {

                                        this.Log("OnFileEvent - calling OnQueue()", false);


                                        this.OnQueue();    // log the queue event before we push it onto the queue (so as to log the fact the queue recevied a request file before anything else might happen


                                        this.RequestQueue.Push(newfilename, xmlrequest);
                                        this.Log("OnFileEvent - Request File Pushed Onto Queue : " + newfilename, false);
                                        this.Log("OnFileEvent - The Queue now contains " + this.RequestQueue.Elements.Count.ToString() + " request(s)", false);
                                        this.DumpQueue();
                                    }
                                    else
                                    {
                                        this.HandleFullQueueEvent(newfilename, xmlrequest, "OnFileEvent");
                                    }
                                }
                                else
                                {
                                    this.Log("OnFileEvent - Request File : " + System.IO.Path.Combine(this.Watcher.Path, e.Name) + " : Load Error : " + loaderror, false);
                                    this.GenerateUnqueuedErrorAnswerFile(System.IO.Path.Combine(this.Watcher.Path, e.Name), "OnFileEvent() : " + loaderror);
                                }
                            }
                            else
                            {
                                this.Log("OnFileEvent - Request File : " + System.IO.Path.Combine(this.Watcher.Path, e.Name) + " does not exist at time of loading into the queue.", false);
                                // The credentials already matched above, so the missing-file error
                                // answer is written without a second check.
                                this.GenerateUnqueuedErrorAnswerFile(System.IO.Path.Combine(this.Watcher.Path, e.Name), "OnFileEvent() : request file does not exist");
                            }
                        }
                        else
                        {
                            this.Log("OnFileEvent - The Current XMLLogon is for a different username/clientid.  Let another watcher handle it.", false);
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                this.Log("Exception in FileWatcher.OnFileEvent : " + ex.Message, false);
                this.Log("Stack Trace : " + ex.StackTrace.ToString(), false);
            }

        }

        /// <summary>
        /// Dispatches at most one queued request per 1000 ms tick. With the lock engaged, through
        /// ProtectAgainstSimultaneousFileDrops or a MaxQueueDepth of 1, the tick does nothing while
        /// TransactionInProcess is set.
        /// </summary>
        private void FileHandler_Elapsed(object sender, ElapsedEventArgs e)
        {
            bool skip = (this.ProtectAgainstSimultaneousFileDrops || this.MaxQueueDepth == 1) && this.TransactionInProcess ;

            if (!skip)
            {



                if (this.RequestQueue.ElementsPending())
                {
                    // there's a queue element waiting to be processed
                    this.Log("FileHandler_Elapsed - RequestQueue : " + this.RequestQueue.Elements.Count.ToString() + " Element Pending", false);
                    this.Log("FileHandler_Elapsed - ProtectAgainstSimultaneousFileDrops  = " + (this.ProtectAgainstSimultaneousFileDrops == true ? "True" : "False"), false);
             
                    this.Log("FileHandler_Elapsed - MaxQueueDepth  = " + this.MaxQueueDepth.ToString(), false);

                    // System.Timers.Timer can raise Elapsed again while an earlier handler is
                    // still running. The flag is therefore raised before the pop, so later ticks
                    // skip until OnResponse or GenerateErrorAnswerFile clears it.
                    if (this.ProtectAgainstSimultaneousFileDrops || this.MaxQueueDepth == 1)
                    {
                        this.TransactionInProcess = true;
                        this.Log("FileHandler_Elapsed - Setting Simultaneous Transaction Lock to True", false);

                    }
                    // set this flag so OnResponse() doesn't handle another file drop request until this one is complete.





                    cFileProcessingElement element = this.RequestQueue.Pop();
                    // Logging the popped element also shows the queue after removal, so the dump
                    // lists only the requests still waiting.
                    this.Log("FileHandler_Elapsed - Popped Request File from Queue : " + element.SourceFilename, false);
                    this.Log("FileHandler_Elapsed - XmlRequest = " + element.XmlRequest.Description(), false);
                    this.Log("The Queue now contains " + this.RequestQueue.Elements.Count.ToString() + " request(s)", false);
                    this.DumpQueue();

                    // OnRequest runs on the timer's thread. When the lock is engaged, it has to
                    // lead to OnResponse or GenerateErrorAnswerFile, or no later request is ever
                    // dispatched.
                    this.Log("FileHandler_Elapsed - Calling OnRequest Delegate", false);
                    // We've completed post-processing on the file and now notify the calling program that it's ready for processing



                    this.OnRequest(element.SourceFilename, this.XMLLogon, element.XmlRequest);
                }

            }
        }



        /// <summary>
        /// Writes the answer to a .zzz temp file and then moves it to the answer name, so readers
        /// never see a partly written answer. The answer file is deleted once the temp file is
        /// written, because File.Move fails if the target exists.
        /// </summary>
        public void OnResponse(string filename, cXMLAnswer answer, string reqfilename)
        {

            this.Log("Entering TaldeToFileWatcher.OnResponse()", false);
            try
            {
                this.Log("Request File : " + reqfilename, false);

                // The claimed request file is removed first, so a finished request cannot be
                // picked up again; if it is already gone, only a warning is logged.
                if (System.IO.File.Exists(reqfilename))
                {
                    this.Log("Request File Already Exists.  Deleting before processesing Reply", false);
                    System.IO.File.Delete(reqfilename);
                    this.Log("Request File Deleted", false);
                }
                else
                {
                    this.Log("Warning : Attempted to Delete Request File, But It Does Not Exist.", false);
                }

                // An answer named abc.out gives the temp file abc.zzz. A leftover temp file from
                // an earlier failed attempt is removed so that Save starts from nothing.
                string tempfilename = Path.ChangeExtension(filename, "zzz");
                this.Log("Temp File : " + tempfilename, false);

                if (System.IO.File.Exists(tempfilename))
                {
                    this.Log("Temp File Already Exists.  Deleting before processesing Request", false);
                    System.IO.File.Delete(tempfilename);
                    this.Log("Temp File Deleted", false);
                }



                this.Log("Saving Answer to Temp File", false);
                answer.Save(tempfilename);
                this.Log("Temp File Saved", false);


                this.Log("Answer File : " + filename, false);
                // File.Move will not overwrite, so any earlier answer with the same name has to go
                // before the temp file is moved into place.
                if (System.IO.File.Exists(filename))
                {
                    this.Log("Answer File Already Exists.  Deleting before renaming Temp File", false);
                    System.IO.File.Delete(filename);
                    this.Log("Answer File Deleted", false);
                }


                this.Log("Renaming TempFilename [" + tempfilename + "] to [" + filename + "]", false);
                System.IO.File.Move(tempfilename, filename);
                this.Log("Temp File renamed Successfully", false);


            }
            catch (Exception ex)
            {
                this.Log("Exception during TaldeToFileWatcher.OnResponse() : " + ex.Message, false);
                // On any failure, an error answer is written for the request with OnResponse
                // suppressed, so this method does not call itself again.
                this.GenerateErrorAnswerFile(reqfilename, "OnResponse() : " + ex.Message, true);
            }
            finally
            {

                // The release is skipped while KeepTransactionLock is set on this thread. That is
                // how error answers for files that were never queued leave a running transaction
                // locked.
                if ((this.ProtectAgainstSimultaneousFileDrops || this.MaxQueueDepth == 1) && !KeepTransactionLock)
                {
                    this.Log("Setting Simultaneous Transaction Lock to False", false);
                    this.TransactionInProcess = false;
                }
            }
            return;
        }






        /// <summary>
        /// Scans the folder once, then claims, loads and queues every request file like the event
        /// handlers do, but without the credential check. Returns true only when the last file that
        /// loaded was queued; for example, A queued and then B refused gives false, and no files
        /// gives false.
        /// </summary>
        public bool Forced_File_Detection()
        {
            bool retval = false;
            this.Log("Entering Forced_File_Detection()", false);

            // A scan needs a loaded logon, a built watcher and a lifetime count that is not yet
            // used up; otherwise it only logs and returns false.
            if (this.XMLLogon.Exists)
            {
                if (this.Watcher != null)
                {
                        if (this.TotalQueueRequests < this.MaxQueueRequests)
                        {
                            // A blank instance user name is filled from the logon here, so later
                            // credential checks in the event handlers use it.
                            if (String.IsNullOrWhiteSpace(this.InstanceUserName) == true)
                            {
                                this.InstanceUserName = this.XMLLogon.UsernameOrClientId(this.XMLLogon.username, this.XMLLogon.clientid);
                            }

                            DirectoryInfo di;

                            FileInfo[] Files;



                            di = new DirectoryInfo(this.Watcher.Path);
                            if (di != null)
                            {
                                // GetFiles with a three-letter extension pattern such as *.abc can
                                // also return names such as x.abcd. For that reason the exact
                                // ending is checked again below.
                                Files = di.GetFiles("*." + this.XMLLogon.infile_ext.ToUpper());
                                int cnt = Files.Length;
                                int i = 0;
                                FileInfo file;
                                while (i < cnt)
                                {
                                    file = Files[i];
                                    if (file.Name.ToUpper().EndsWith("." + this.XMLLogon.infile_ext.ToUpper()))   //  we only care about request files which will always end with the xmllogon infile_ext.
                                    {
                                        string filename = System.IO.Path.Combine(this.Watcher.Path, file.Name);
                                        if (System.IO.File.Exists(filename))
                                        {
                                            cXMLRequest xmlrequest = new cXMLRequest(this.Log, this.ReadAttemptMax, this.ReadAttemptDelay, this.ReadAttemptMax100, this.ReadAttemptDelay100);
                                            string newfilename = cUtilities.SafeFileRename(filename, System.IO.Path.Combine(this.Watcher.Path, Path.ChangeExtension(file.Name, "yyy")), this.Log);
                                            this.TotalQueueRequests++;
                                            this.Log("Forced_File_Detection - Request File Renamed from " + filename + " to " + newfilename, false);
                                            string loaderror = xmlrequest.Load(newfilename);
                                            if (loaderror.Length == 0)
                                            {
                                                this.Log("Forced_File_Detection - Max Queue Depth = " + this.MaxQueueDepth.ToString(), false);
                                                this.Log("Forced_File_Detection - Current Queue Depth = " + this.RequestQueue.Elements.Count().ToString(), false);
                                                this.Log("Forced_File_Detection - TransactionInProcess = " + (this.TransactionInProcess == true ? "True" : "False"), false);
                                                // With MaxQueueDepth 3, up to 3 requests may sit in
                                                // the queue here, one more than the event handlers
                                                // allow.
                                                if (this.MaxQueueDepth == 0 || (this.RequestQueue.Elements.Count() < (this.MaxQueueDepth))) // there isn't a "-1" like in the main watcher because forced file are only picked up when there's no transaction in progress, so no need to worry about races.
                                                {
                                                    this.OnQueue();    // log the queue event before we push it onto the queue (so as to log the fact the queue recevied a request file before anything else might happen
                                                    this.Log("Pushing " + newfilename + " into Queue (forced)", false);
                                                    this.RequestQueue.Push(newfilename, xmlrequest);

                                                    this.Log("The Queue now contains " + this.RequestQueue.Elements.Count.ToString() + " request(s)", false);
                                                    this.DumpQueue();

                                                    retval = true;
                                                    // we found one, handle it as quickly as possible

                                                }
                                                else
                                                {
                                                    this.HandleFullQueueEvent(newfilename, xmlrequest, "Forced_File_Detection");
                                                    retval = false;
                                                }
                                            }
                                            else
                                            {
                                                this.Log("Request File : " + newfilename + " : Load Error : " + loaderror, false);
                                                this.GenerateUnqueuedErrorAnswerFile(newfilename, "Forced_File_Detection() : " + loaderror);

                                            }

                                            // The scan stops once either limit is reached; the
                                            // remaining files keep their request extension for a
                                            // later scan or event.
                                            if (this.RequestQueue.Elements.Count >= this.MaxQueueRequests || TotalQueueRequests >= MaxQueueRequests)
                                            {
                                                break;
                                            }

                                        }
                                        else
                                        {
                                            this.Log("Request File : " + filename + " does not exist at time of loading into the queue (forced).", false);
                                            // A file listed by GetFiles but gone by now still gets
                                            // an error answer named after its original path.
                                            this.GenerateUnqueuedErrorAnswerFile(filename, "Forced_File_Detection() : request file does not exist");
                                        }
                                    }
                                    i++;
                                }

                            }
                            else
                            {
                                this.Log("DirectoryInfo returned False", false);
                            }
                        }
                        else
                        {
                            Log("Max File Watcher Requests reached: " + this.TotalQueueRequests.ToString(), false);
                        }

                }
                else
                {
                    this.Log("Watcher is null", false);
                }

            }
            else
            {
                this.Log("XMLLogon does not exist", false);
            }
            this.Log("Exiting Forced_File_Detection() returning " + (retval == true ? "True" : "False"), false);







            return retval;
        }





        /// <summary>
        /// Rejects a request that arrived while the queue was full. The reason text contains BUSY,
        /// so GenerateErrorAnswerFile leaves TransactionInProcess as it is, and OnResponse is
        /// suppressed, so the request file is removed here instead.
        /// </summary>
        private void HandleFullQueueEvent(string req_filename, cXMLRequest req, string reason)
        {
            this.Log("The File Processing Queue is full.  It currently contains " + RequestQueue.Elements.Count.ToString() + " request(s)", false);
            this.Log("The newly arrived request file, " + req_filename + " is being rejected.", false);
            this.Log("Called From " + reason, false);
            this.Log("---------------------------------------", false);
            this.Log(req.ToXML(true), false);
            this.Log("---------------------------------------", false);
            this.GenerateErrorAnswerFile(req_filename, "Credit Card Software Is Busy", true);


            if (File.Exists(req_filename))
            {
                File.Delete(req_filename);
            }
            else
            {

                // When the given name no longer exists, its .yyy form is tried. ChangeExtension
                // accepts the extension with or without the leading dot.
                string newfilename = Path.ChangeExtension(req_filename, ".yyy");
                if (File.Exists(newfilename))
                {
                    File.Delete(newfilename);
                }
            }
        }







        /// <summary>
        /// Writes an error answer for a request that was never handed to OnRequest, leaving the
        /// lock of any running transaction untouched.
        /// </summary>
        private void GenerateUnqueuedErrorAnswerFile(string requestfilename, string reason)
        {
            // Unlike HandleFullQueueEvent, this lets OnResponse run, which deletes the request
            // file and rewrites the answer through the temp file. The finally block lowers the
            // flag even when that throws.
            KeepTransactionLock = true;
            try
            {
                this.GenerateErrorAnswerFile(requestfilename, reason, false);
            }
            finally
            {
                KeepTransactionLock = false;
            }
        }

        /// <summary>
        /// Returns the most recently written file matching mask. When nothing matches, First throws
        /// on the empty sequence and the catch turns that into null.
        /// </summary>
        FileInfo GetNewestFile(DirectoryInfo dir, string mask)
        {
            FileInfo retval = null;
            try
            {
                retval = dir.GetFiles(mask)
                            .OrderByDescending(f => f.LastWriteTime)
                            .First();
            }
            catch (Exception ex)
            {
                this.Log("Exception while looking for " + mask + " files in " + dir.FullName + " : " + ex.Message, false);
                retval = null;
            }

            return retval;


        }



        public void GenerateErrorAnswerFile(string requestfilename, string reason, bool SuppressOnResponseCall = false)
        {
            // The lock is released unless the reason contains BUSY in any case, or
            // KeepTransactionLock is set on this thread.
            if(!reason.ToUpper().Contains("BUSY") && !KeepTransactionLock)
            {
                if (this.ProtectAgainstSimultaneousFileDrops || this.MaxQueueDepth == 1)
                {
                    this.Log("Setting Simultaneous Transaction Lock to False", false);
                    this.TransactionInProcess = false;
                }

            }
          

            this.Log("Generating Answer File For FileWatcher Error", false);
            cXMLAnswer answer = new cXMLAnswer();

            answer.response = "ERROR";
            answer.approved = "E";
            answer.responsecode = "2";
            answer.description = reason;
            answer.responseurl = "TaldeToForPC.exe";
            answer.declinestr = "";

            this.Log("Answer File Dump (Error) : " + reason, false);
            this.Log("-----------------------------------------------------------------------------------------------------------------------", false);
            this.Log(answer.ToXML(false, false), false);
            this.Log("-----------------------------------------------------------------------------------------------------------------------", false);
            // A request named abc.yyy with outfile_ext out gives the answer abc.out.
            string filename = Path.ChangeExtension(requestfilename, this.XMLLogon.outfile_ext);
            answer.Save(filename);


            // When not suppressed, OnResponse deletes the request file and rewrites this same
            // answer through the temp file. Unless KeepTransactionLock is set, it also clears the
            // lock again.
            if(!(SuppressOnResponseCall))
            {
                this.OnResponse(filename, answer, requestfilename);

            }

        } 





    }


}
