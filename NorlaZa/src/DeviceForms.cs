/*
 * Plain data shapes for forms passed between a host and a device plug-in, with no behaviour of
 * their own. A DeviceFormRequest names a form and carries one array per kind of control, and a
 * DeviceFormLineItemRequest carries the lines and totals for a line-item control. A
 * DeviceFormReply brings back button and input states with exit details. Through inheritance, a
 * radio button has every member of a check box, and a check box has every member of a button.
 */
namespace NorlaZa
{
    /// <summary>
    /// A form the host asks the device to show (start) or change (update).
    /// </summary>
    public class DeviceFormRequest
    {
        public string FormName { get; set; }
        /// <summary>
        /// None of these arrays is created by the class, so a kind of control the caller leaves out
        /// stays null and readers must check for that.
        /// </summary>
        public FormInput[] Inputs { get; set; }
        public FormPrompt[] Prompts { get; set; }
        public FormButton[] Buttons { get; set; }
        public FormCheckBox[] CheckBoxes { get; set; }
        public FormRadioButton[] RadioButtons { get; set; }
        public FormTextBox[] TextBoxes { get; set; }
    }

    public class FormInput
    {
        public string Id { get; set; }
        public string TCFile { get; set; }
        public string FormatSpecifier { get; set; }
        public bool IsNumeric { get; set; }
        public bool IsAlphaNumeric { get; set; }
        public bool IsTC { get; set; }
        public bool IsSignature { get; set; }
        /// <summary>
        /// A char defaults to '\0' when the host sets no mask.
        /// </summary>
        public char CharacterMask { get; set; }
        /// <summary>
        /// Both lengths default to 0 when unset.
        /// </summary>
        public int MinLength { get; set; }
        public int MaxLength { get; set; }
    }

    public class FormPrompt
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public bool Visible { get; set; }
        public bool Clear { get; set; }
    }

    /// <summary>
    /// Adds nothing, so a text box is described by the same Id, Text, Visible and Clear as a
    /// prompt.
    /// </summary>
    public class FormTextBox : FormPrompt { }

    public class FormButton
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public bool Visible { get; set; }
    }

    public class FormCheckBox : FormButton
    {
        public bool Checked { get; set; }
    }

    public class FormRadioButton : FormCheckBox
    {
        /// <summary>
        /// Together with the inherited Id, Text, Visible and Checked, this gives a radio button
        /// five properties.
        /// </summary>
        public string Group { get; set; }
    }

    /// <summary>
    /// Lines the host adds to a line-item display, with their totals.
    /// </summary>
    public class DeviceFormLineItemRequest
    {
        public bool ClearDisplay { get; set; }
        public string ControlId { get; set; }
        public FormLineItem[] LineItems { get; set; }
        public FormLineItemTotal[] LineItemTotals { get; set; }
    }

    public class FormLineItem
    {
        public int LineNumber { get; set; }
        public string Text { get; set; }
    }

    public class FormLineItemTotal { }

    /// <summary>
    /// What a device reports from a form; the host looks at the type it gets.
    /// </summary>
    public class DeviceFormReplyBase : DeviceReply { }

    /// <summary>
    /// DeviceFormReplyBase derives from DeviceReply, so this reply also carries response,
    /// responsecode and description.
    /// </summary>
    public class DeviceFormReply : DeviceFormReplyBase
    {
        public FormButtonState[] ButtonStates { get; set; }
        public FormInputState[] InputStates { get; set; }
        public int ExitCode { get; set; }
        public string ExitType { get; set; }
        public string Signature { get; set; }
    }

    public class FormButtonState
    {
        public string Id { get; set; }
        /// <summary>
        /// This is text, unlike the bool Checked on FormCheckBox, so a reader has to interpret the
        /// value rather than test it directly.
        /// </summary>
        public string Checked { get; set; }
    }

    public class FormInputState
    {
        public string InputId { get; set; }
        public string Text { get; set; }
    }
}
