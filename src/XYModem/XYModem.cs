/*
 * Defines the event-argument types used to report the progress, completion and failure of XYModem
 * file reception and transmission. A common base exposes a virtual type-name string, and every
 * subclass overrides it with its own class name, so a handler holding a base reference can still
 * read which concrete kind it got. Reception arguments carry the received file names and target
 * folder. Transmission arguments carry a count of files sent and their paths. Progress subclasses
 * add per-file byte counts and the current file, and failure subclasses add an error type and a
 * detail text.
 */
using System;
using System.Collections.Generic;

using Microsoft.Extensions.Logging;

using Ixnemex.Common.Logging;

namespace ObbeNia.XYModem
{
    #region EventArgs classes
    public class XYModemEventArgs : EventArgs
    {
		/// <summary>
		/// Each subclass overrides this with its own class name, so the value names the concrete
		/// argument type even when the object is seen through this base type.
		/// </summary>
		public virtual String EventArgTypeName { get { return "XYModemEventArgs"; } }

		public XYModemEventArgs()
        {
        }
    }

    public class XYModemReceptionEventArgs : XYModemEventArgs
    {
		public override String EventArgTypeName { get { return "XYModemReceptionEventArgs"; } }

        /// <summary>
        /// These setters are private, so after construction only this class can change the file
        /// list or folder.
        /// </summary>
        public IEnumerable<String> FileNames { get; private set; }
        public String Folder { get; private set; }

		/// <summary>
		/// Both references are kept exactly as passed; no null or content check is made here, so a
		/// null list or folder reaches handlers as null.
		/// </summary>
		public XYModemReceptionEventArgs(IEnumerable<String> fileNames, String folder)
        {
			FileNames = fileNames;
			Folder = folder;
        }
    }

	public class XYModemTransmissionEventArgs : XYModemEventArgs
	{
		public override String EventArgTypeName { get { return "XYModemTransmissionEventArgs"; } }

		/// <summary>
		/// Counts the files already sent, separate from FilePaths, which lists the paths involved
		/// in the transfer.
		/// </summary>
		public int FilesTransmitted { get; private set; }
		public IEnumerable<String> FilePaths { get; private set; }

		public XYModemTransmissionEventArgs(int filesTransmitted, IEnumerable<String> filePaths)
		{
			FilesTransmitted = filesTransmitted;
			FilePaths = filePaths;
		}
	}

	public class XYModemReceptionProgressEventArgs : XYModemReceptionEventArgs
	{
		public override String EventArgTypeName { get { return "XYModemReceptionProgressEventArgs"; } }

		public Int64 BytesReceivedCurrentFile { get; private set; }
		/// <summary>
		/// Nullable here, while the transmission counterpart at the same position is a plain Int64,
		/// so reception handlers must allow for a missing total.
		/// </summary>
		public Int64? BytesTotalCurrentFile { get; private set; }
		public String CurrentFileName { get; private set; }

		public XYModemReceptionProgressEventArgs(IEnumerable<String> fileNames, String folder, Int64 bytesReceivedCurrentFile, Int64? bytesTotalCurrentFile, String currentFileName)
			: base(fileNames, folder)
		{
			BytesReceivedCurrentFile = bytesReceivedCurrentFile;
			BytesTotalCurrentFile = bytesTotalCurrentFile;
			CurrentFileName = currentFileName;
		}
	}

	public class XYModemReceptionFinishedEventArgs : XYModemReceptionEventArgs
	{
		public override String EventArgTypeName { get { return "XYModemReceptionFinishedEventArgs"; } }

		public XYModemReceptionFinishedEventArgs(IEnumerable<String> fileNames, String folder)
			: base(fileNames, folder)
		{
		}
	}

	public class XYModemReceptionFailedEventArgs : XYModemReceptionEventArgs
	{
		public override String EventArgTypeName { get { return "XYModemReceptionFailedEventArgs"; } }

		public XYModemReceptionErrorType ErrorType { get; private set; }
		public String ErrorDetail { get; private set; }

		public XYModemReceptionFailedEventArgs(IEnumerable<String> fileNames, String folder, XYModemReceptionErrorType errorType, String errorDetail)
			: base(fileNames, folder)
		{
			ErrorType = errorType;
			// A null detail becomes an empty string, so handlers can read ErrorDetail without
			// checking for null.
			ErrorDetail = errorDetail ?? String.Empty;
		}
	}

	public class XYModemTransmissionProgressEventArgs : XYModemTransmissionEventArgs
	{
		public override String EventArgTypeName { get { return "XYModemTransmissionProgressEventArgs"; } }

		/// <summary>
		/// Unlike the other argument types, these three setters are public, so the raiser or a
		/// handler can change the byte counts and the current path after construction.
		/// </summary>
		public Int64 BytesTransmittedCurrentFile { get; set; }
		public Int64 BytesTotalCurrentFile { get; set; }
		public String CurrentFilePath { get; set; }

		public XYModemTransmissionProgressEventArgs(int filesTransmitted, IEnumerable<String> filePaths, Int64 bytesTransmittedCurrentFile, Int64 bytesTotalCurrentFile, String currentFilePath)
			: base(filesTransmitted, filePaths)
		{
			BytesTransmittedCurrentFile = bytesTransmittedCurrentFile;
			BytesTotalCurrentFile = bytesTotalCurrentFile;
			CurrentFilePath = currentFilePath;
		}
	}

	public class XYModemTransmissionFinishedEventArgs : XYModemTransmissionEventArgs
	{
		public override String EventArgTypeName { get { return "XYModemTransmissionFinishedEventArgs"; } }

		public XYModemTransmissionFinishedEventArgs(int filesTransmitted, IEnumerable<String> filePaths)
			: base(filesTransmitted, filePaths)
		{
		}
	}

	public class XYModemTransmissionFailedEventArgs : XYModemTransmissionEventArgs
	{
		public override String EventArgTypeName { get { return "XYModemTransmissionFailedEventArgs"; } }

		public XYModemTransmissionErrorType ErrorType { get; private set; }
		public String ErrorDetail { get; private set; }

		public XYModemTransmissionFailedEventArgs(int filesTransmitted, IEnumerable<String> filePaths, XYModemTransmissionErrorType errorType, String errorDetail)
			: base(filesTransmitted, filePaths)
		{
			ErrorType = errorType;
			// As in the reception failure type, a null detail is stored as an empty string.
			ErrorDetail = errorDetail ?? String.Empty;
		}
	}
	#endregion EventArgs classes
}
