using System;

namespace CalreDex
{
    /// <summary>
    /// Base for the import errors the caller catches apart from other failures; the message comes
    /// from the resource texts.
    /// </summary>
    [Serializable]
    internal class CatchSeparateException : ApplicationException
    {
        internal CatchSeparateException(string message) : base(message) { }
    }

    /// <summary>
    /// Raised when a Revit-made transfer file is read back into Revit.
    /// </summary>
    [Serializable]
    internal class CyclicFileImportException : CatchSeparateException
    {
        internal CyclicFileImportException() : base(RevitRoundtrip.AttemptToImportRevitIntoRevit) { }
    }

    /// <summary>
    /// Raised when the version of a Roundtrip file cannot be read.
    /// </summary>
    [Serializable]
    internal class FileVersionMismatchException : CatchSeparateException
    {
        internal FileVersionMismatchException() : base(RevitRoundtrip.CannotReadVersion) { }
    }

    /// <summary>
    /// Raised when the mapping of SDS/2 elements to Revit elements gives no valid guid search.
    /// </summary>
    [Serializable]
    internal class GuidSearchNotWorkingException : ApplicationException
    {
        internal GuidSearchNotWorkingException() : base(RevitRoundtrip.GuidSearchNotWorking) { }
    }

    /// <summary>
    /// Raised when an element is in a state the transfer cannot handle; it carries only the fixed
    /// resource message.
    /// </summary>
    [Serializable]
    internal class InvalidElementStateException : ApplicationException
    {
        internal InvalidElementStateException() : base(RevitRoundtrip.InvalidElemState) { }
    }

    // This is used when the job is not in the model and the transfer file is constructed with no job number and job name.
    // It appears with import styles "choose job to import" and "transfer file in memory", and "auto import from last transfer file".
    [Serializable]
    internal class InvalidTransferFileException : ApplicationException
    {
        internal InvalidTransferFileException() : base(RevitRoundtrip.InvalidTransfer) { }
    }

    // This is used when the transfer file has a valid SDS2 job on import, but does not match the project.
    // It appears with import styles "choose job to import" and "transfer file in memory", and "auto import from last transfer file".
    [Serializable]
    internal class InvalidTransferToProjectException : ApplicationException
    {
        internal InvalidTransferToProjectException() : base(RevitRoundtrip.InvalidTransferToProject) { }
    }

    // This happens when the transfer file does not have the expected DIM, or X,Y,Z coordinates.
    [Serializable]
    internal class InvalidWorkpointValuesException : ApplicationException
    {
        public InvalidWorkpointValuesException() : base(RevitRoundtrip.InvalidWorkpoint) { }
    }

    // These happen when the GUIDS in Revit independently do not match.
    // Column/Beam with mismatched guids or family instances with mismatched guids.
    [Serializable]
    internal class MismatchedSDSGuidsException : ApplicationException
    {
        public MismatchedSDSGuidsException() : base(RevitRoundtrip.MismatchedSDSGuids) { }
    }

    // Attempt to use the SDS2 to Revit workflow when the project was associated via the Revit to SDS2 workflow.
    [Serializable]
    internal class WrongWayRoundtripException : ApplicationException
    {
        public WrongWayRoundtripException() : base(RevitRoundtrip.WrongWayRoundtrip) { }
    }
}
