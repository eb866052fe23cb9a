namespace Valvavel.Device.JamMan
{
    /// <summary>
    /// Defines equates used by the owner of IFileProgressDialog to control the user interface and
    /// function of the Cancel button.
    /// </summary>
    public enum DialogCancelMode
    {
        /// <summary>
        /// The dialog doesn't provide a Cancel button, nor does it respond to the ESC key,
        /// therefore it cannot be canceled by the user.
        /// </summary>
        Disallowed,

        /// <summary>
        /// Pressing Cancel closes the dialog, but doesn't inform the client.
        /// </summary>
        CloseOnCancel,

        /// <summary>
        /// Pressing Cancel does not close the dialog, but instead informs the client and
        /// allows it to Close the dialog if it chooses.
        /// </summary>
        ClientCloses,
    }
}
