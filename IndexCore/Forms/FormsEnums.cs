namespace System.Windows.Forms
{
    /// <summary>
    /// The enums of the forms library. Their names go to the client as text (a button's
    /// DialogResult, a message box's buttons and icon), so every name has a value of its own.
    /// </summary>
    [Flags]
    public enum AnchorStyles
    {
        None = 0,
        Top = 1,
        Bottom = 2,
        Left = 4,
        Right = 8,
    }

    public enum AutoScaleMode
    {
        None,
        Font,
        Dpi,
    }

    public enum BorderStyle
    {
        None,
        FixedSingle,
    }

    public enum ComboBoxStyle
    {
        DropDown,
        DropDownList,
    }

    public enum DialogResult
    {
        None,
        OK,
        Cancel,
        Retry,
        Yes,
        No,
    }

    public enum FormBorderStyle
    {
        Sizable,
        FixedDialog,
    }

    public enum FormStartPosition
    {
        CenterParent,
    }

    public enum LinkBehavior
    {
        SystemDefault,
        HoverUnderline,
    }

    public enum MessageBoxButtons
    {
        OK,
        OKCancel,
        YesNoCancel,
        YesNo,
        RetryCancel,
    }

    public enum MessageBoxIcon
    {
        None,
        Error,
        Question,
        Warning,
        Information,
        Exclamation,
    }

    public enum PictureBoxSizeMode
    {
        Normal,
        StretchImage,
        AutoSize,
    }

    public enum RightToLeft
    {
        No,
    }

    public enum ScrollBars
    {
        None,
        Vertical,
        Both,
    }

    public enum View
    {
        Details,
        LargeIcon,
    }
}

namespace System.Drawing
{
    public enum ContentAlignment
    {
        MiddleLeft,
        MiddleCenter,
    }

    [Flags]
    public enum FontStyle
    {
        Regular = 0,
        Bold = 1,
    }

    public enum GraphicsUnit
    {
        Point,
    }
}
