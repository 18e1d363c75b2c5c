/*
 * Tests the numeric text box by feeding it characters through its protected key-press handler and
 * reading Text after each burst of keys. Every check runs on a dedicated STA thread, and any
 * exception there is carried back and reported on the test thread.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using DerivedControls;
using Xunit;

namespace Tests.Libraries
{
    /// <summary>NumericTextBox (DerivedControls): keystrokes as the control gets them, on an STA thread.</summary>
    public class NumericTextBoxTests
    {
        /// <summary>
        /// The subclass only exists so the protected OnKeyPress can be reached; Type sends each
        /// character in turn and returns the text that results.
        /// </summary>
        class TypedBox : NumericTextBox
        {
            public string Type(string keys)
            {
                foreach (char key in keys) OnKeyPress(new KeyPressEventArgs(key));
                return Text;
            }
        }

        /// <summary>Runs the checks on an STA thread, as the control runs in the window.</summary>
        static void OnSta(Action checks)
        {
            // An exception thrown on another thread would not fail the test, so it is caught there
            // and asserted null after Join.
            Exception failure = null;
            var thread = new Thread(() =>
            {
                try { checks(); }
                catch (Exception e) { failure = e; }
            });
            // The apartment state has to be set before Start, because it cannot be changed once
            // the thread runs.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            Assert.Null(failure);
        }

        [Fact]
        public void DigitsFillFromTheRightAndSignFlips()
        {
            OnSta(() =>
            {
                using (var box = new TypedBox { DecimalPositions = 2, AllowEmpty = false })
                {
                    Assert.Equal("0.00", box.Text);
                    Assert.Equal("12.34", box.Type("1234"));
                    Assert.Equal("-12.34", box.Type("-"));
                    Assert.Equal(Color.Red, box.ForeColor);
                    Assert.Equal("-1.23", box.Type("\b"));
                    // A new digit shifts the others left: "-1.23" then "5" gives "-12.35", and the
                    // minus sign is kept.
                    Assert.Equal("-12.35", box.Type("5"));
                    Assert.Equal("-1.23", box.Type("\b"));
                    Assert.Equal("1.23", box.Type("+"));
                    // Four backspaces from "1.23" stop at "0.00", because with AllowEmpty false
                    // the box never goes empty.
                    Assert.Equal("0.00", box.Type("\b\b\b\b"));
                }
            });
        }

        [Fact]
        public void EmptyOrUnsetBoxTakesKeysWithoutThrowing()
        {
            OnSta(() =>
            {
                // Ctrl+C on an empty box that allows empty copies nothing.
                using (var box = new TypedBox { DecimalPositions = 2, AllowEmpty = true })
                    Assert.Equal("", box.Type("\x03"));
                // DecimalPositions left unset counts as 0 places, AllowEmpty as false.
                using (var box = new TypedBox { AllowEmpty = false })
                    Assert.Equal("5", box.Type("5"));
                using (var box = new TypedBox { DecimalPositions = 2 })
                    Assert.Equal("0.00", box.Type("5\b"));
            });
        }
    }
}
