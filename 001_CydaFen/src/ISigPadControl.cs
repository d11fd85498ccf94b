/*
 * Describes a control with a signature area and a custom message, each placed by location, size
 * and dock settings, plus general appearance, a Line value, Base64 signature data and a required
 * flag.
 */
using System;
using System.Drawing;

namespace CydaFen
{
    public interface ISigPadControl
    {

        Point SignatureLocation { get; set; }
        Size SignatureSize { get; set; }
        int SignatureSizeMode { get; set; }
        int SignatureDock { get; set; }
        String CustomMessageText { get; set; }
        Point CustomMessageLocation { get; set; }
        Size CustomMessageSize { get; set; }
        int CustomMessageTextAlign { get; set; }
        int CustomMessageDock { get; set; }

        Size Size { get; set; }
        Point Location { get; set; }
        Color BackColor { get; set; }
        Color ForeColor { get; set; }
        Font Font { get; set; }

        Line Line { get; set; }

        string SigBase64 { get; set; }

        bool IsSignatureRequired { get; set; }
    }

    /// <summary>
    /// Both delegates take the usual sender-and-EventArgs pair, so an EventHandler-style method
    /// fits either one.
    /// </summary>
    public delegate void XmlChangedEventHandler(object sender, EventArgs args);
    public delegate void AnyTextChangedEventHandler(object sender, EventArgs args);
}
