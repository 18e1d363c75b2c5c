/*
 * Resolves the paths the program works with and writes error answer files for request files.
 * XMLLogonFilename turns a bare logon file name into a path beside the entry executable.
 * ScanFolderPath resolves the configured scan folder against that logon file's directory, creates
 * the folder if needed and stores the result in FullPathToScans. AnswerAllRequestsAsBusy reads
 * that stored path, so ScanFolderPath must run first; it gives each request file in the folder an
 * error answer and removes the request when it still exists. Every answer is a cXMLAnswer saved
 * under the request's name with the outgoing extension.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace VeldaTo {
    public static class FileProcessing {

        /// <summary>
        /// Accepts the file name for the xml configuration file.  This is either the
        /// fully qualified file name, or, if a simple name, or relative name, then
        /// the location of that file is assumed to be the same as the executable
        /// that launched the process.
        /// </summary>
        /// <param name="filename">Simple or Fully-Qualified name of the XML logon file</param>
        /// <returns>Fully-Qualified name of the XML logon file</returns>
        public static string XMLLogonFilename(string filename, delLog _log) {
            if (_log != null) {
                _log("Entering FileProcessing.XMLLogonFilename(" + filename + ")");
            }

            // Folder of the entry assembly, which is the default location for the logon file; for
            // example, an executable at C:\App\VeldaTo.exe gives C:\App.
            string root_path = Path.GetDirectoryName(Path.GetFullPath(Assembly.GetEntryAssembly().Location));
            string base_filename = filename;
            // A null or empty argument falls back to the default name, so with the example above
            // the result is C:\App\XMLLogon.xml.
            if (String.IsNullOrEmpty(base_filename)) {
                base_filename = "XMLLogon.xml";
            }
            // The length guard keeps both Substring calls within range. When either check matches,
            // root_path is cleared and the name is returned unchanged instead of being joined to
            // the executable folder.
            if (base_filename.Length > 2) {
                if (((base_filename.Substring(1, 2) == @"\") ||
                      base_filename.Substring(2, 1) == ":")) {
                    root_path = "";
                }
            }
            if (_log != null) {
                _log("FileProcessing.XMLLogonFilename() :  Base Path : " + root_path + " , base_filename=" + base_filename);
            }

            string retval = "";
            // An empty root_path means the name was judged to be already qualified, so it is
            // returned as given.
            if (root_path != "") {
                retval = Path.Combine(root_path, base_filename);   // append the path to the executable to get fully qualified name
            }
            else {
                retval = base_filename;
            }
            if (_log != null) {
                _log("FileProcessing.XMLLogonFilename() returning " + retval);
            }

            return retval;
        }


        /// <summary>
        /// Resolves the scan folder and has the side effect of storing it in FullPathToScans, which
        /// AnswerAllRequestsAsBusy relies on.
        /// </summary>
        public static string ScanFolderPath(cXMLLogon xml_logon) {
            string path = xml_logon.scansubfolder;
            // A value with no root, such as "scans" with the logon file at C:\App\XMLLogon.xml,
            // becomes C:\App\scans. A rooted value is kept as it is.
            if (String.IsNullOrEmpty(Path.GetPathRoot(path))) {
                path = Path.Combine(Path.GetDirectoryName(xml_logon.FullXmlLogonFilename), path);
            }
            // The folder is created on first use, so callers can enumerate it without checking
            // that it exists.
            if (!Directory.Exists(path)) {
                Directory.CreateDirectory(path);
            }
            xml_logon.Log("FileProcessing.ScanFolderPath returned " + path);
            xml_logon.FullPathToScans = path;
            return path;
        }


        /// <summary>
        /// Needs a non-null _log, because it is called without a check, and needs FullPathToScans
        /// already set.
        /// </summary>
        public static void AnswerAllRequestsAsBusy(delLog _log, cXMLLogon xmllogon, string reason) {
            _log("Entering Force_All_Busy() a.k.a. AnswerAllRequestsAsBusy(" + xmllogon.FullXmlLogonFilename + ", " + reason + ")");
            string scan_folder = xmllogon.FullPathToScans;
            DirectoryInfo dir_info = new DirectoryInfo(scan_folder);
            // The pattern is built from the upper-cased incoming extension. Each name is then
            // checked again case-insensitively to confirm that it really ends with that extension
            // before anything is written or deleted.
            foreach (FileInfo fi in dir_info.GetFiles("*." + xmllogon.infile_ext.ToUpper())) {
                if (fi.Name.ToUpper().EndsWith("." + xmllogon.infile_ext.ToUpper())) {
                    string req_full_filename = Path.Combine(scan_folder, fi.Name);
                    // A file that is still present gets a busy answer and is deleted. A file gone
                    // since enumeration gets an error answer naming the reason instead.
                    if (File.Exists(req_full_filename)) {
                        _log("Force_All_Busy - Request File Delete, BUSY ANS file created from : " + req_full_filename);
                        WriteTheBusyAnswerFile(_log, req_full_filename, xmllogon.outfile_ext, "Make All Busy");
                    }
                    else {
                        _log("Request File : " + req_full_filename + " does not exist at time of loading into the queue (forced).");
                        WriteErrorAnswerFile(_log, req_full_filename, xmllogon.outfile_ext, reason + " : DOES NOT EXIST");
                    }
                }
            }
        }


        /// <summary>
        /// Writes the answer file before removing the request, so a failing write leaves the
        /// request in place. The reason argument is only logged; the answer always carries the same
        /// fixed description.
        /// </summary>
        private static void WriteTheBusyAnswerFile(delLog _log, string req_filename, string outfile_ext, string reason) {
            if (_log != null) {
                _log("WriteTheBusyAnswerFile : The File Processing Needs to return BUSY." + Environment.NewLine
                                                   + "The newly arrived request file, " + req_filename + " is being rejected." + Environment.NewLine
                                                    + "Called From " + reason);
            }
            WriteErrorAnswerFile(_log, req_filename, outfile_ext, "Credit Card Software Is Busy");
            // A request file that still exists is deleted so that it is not picked up again.
            // Otherwise any file with the same base name and a .yyy extension is removed instead.
            if (File.Exists(req_filename)) {
                // this is a request file that started out as .req
                if (_log != null) {
                    _log("The File Processing Needs to return BUSY.");
                }
                File.Delete(req_filename);
            }
            else {
                // this is a previously arrived answer file.
                string yyy_filename = Path.ChangeExtension(req_filename, ".yyy");
                if (File.Exists(yyy_filename)) {
                    File.Delete(yyy_filename);
                }
            }
        }


        /// <summary>
        /// Builds an answer with fixed error values and the given reason as its description. It
        /// calls _log without a null check, so callers must pass a delegate.
        /// </summary>
        public static void WriteErrorAnswerFile(VeldaTo.delLog _log, string requestfilename, string outfile_ext, string reason) {
            _log("Generating Error Answer File (independent of filewatcher)");
            cXMLAnswer xml_answer = new cXMLAnswer();
            xml_answer.response = "ERROR";
            xml_answer.approved = "E";
            xml_answer.responsecode = "2";
            xml_answer.description = reason;
            xml_answer.responseurl = "TaldeToForPC.exe";
            xml_answer.declinestr = "";

            // ChangeExtension swaps only the extension; for example, C:\App\scans\a.req with "ans"
            // becomes C:\App\scans\a.ans.
            string answer_filename = Path.ChangeExtension(requestfilename, outfile_ext);
            xml_answer.Save(answer_filename);
        }

    }


}
