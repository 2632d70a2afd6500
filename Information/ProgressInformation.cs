/*
 * Reports the progress of a long operation either to a WPF ProgressBar and TextBlock or, through
 * VirtualProgressInformation, to plain fields and a StringBuilder. It also defines plain result
 * records for a synchronization run. On the WPF path, status text goes through
 * TextBlockStreamWriter, which shows one completed line at a time. After each progress or line
 * update, pending window messages are processed so the change can appear during a long call.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace Information
{
    public class ProgressInformation
    {
        private ProgressBar _progressbar;
        private TextWriter _streamwriter;

        public ProgressInformation(ProgressBar progressbar, TextBlock tb)
        {
            _progressbar = progressbar;

            _streamwriter = new TextBlockStreamWriter(tb);
        }

        /// <summary>
        /// Leaves both fields null, so the base members would throw. VirtualProgressInformation
        /// uses this constructor and overrides every member that touches those fields.
        /// </summary>
        public ProgressInformation()
        {
        }

        public virtual TextWriter Status
        {
            get { return _streamwriter; }
        }

        public virtual double Maximum
        {
            get { return _progressbar.Maximum; }
            set
            {
                _progressbar.Maximum = value;
                // A very short busy-wait; it does not repaint or pump messages as the Value setter
                // does.
                Thread.SpinWait(1);
            }
        }

        public virtual double Value
        {
            get { return _progressbar.Value; }
            set
            {
                // UpdateLayout forces a layout pass, and DoEvents then handles queued messages, so
                // the new value is drawn before the caller continues.
                _progressbar.Value = value;
                _progressbar.UpdateLayout();
                System.Windows.Forms.Application.DoEvents();
            }
        }

        /// <summary>
        /// Adds to the current value: Value 3 and Increase(2) gives 5. The ProgressBar coerces the
        /// result into its Minimum..Maximum range.
        /// </summary>
        public virtual void Increase(double value)
        {
            _progressbar.Value += value;
            _progressbar.UpdateLayout();
            System.Windows.Forms.Application.DoEvents();
        }

        /// <summary>
        /// Copies the buffered text to Status and empties the buffer, so the same StringWriter can
        /// be reused without the text repeating.
        /// </summary>
        public void SetStatus(System.IO.StringWriter sw)
        {
            // With the TextBlock writer, this text only appears once it contains a newline.
            // Characters after the last newline stay pending inside the writer.
            Status.Write(sw.GetStringBuilder());
            sw.GetStringBuilder().Clear();
            sw.Flush();
        }
    }

    /// <summary>
    /// Keeps progress in fields and status in the given StringBuilder, without any control or
    /// message pumping.
    /// </summary>
    public class VirtualProgressInformation : ProgressInformation
    {
        private double _max;
        private double _value;

        /// <summary>
        /// Separate from the base field of the same name, which stays null here.
        /// </summary>
        private TextWriter _streamwriter;

        public VirtualProgressInformation(StringBuilder sb)
        {
            _streamwriter = new StringWriter(sb);
        }

        public override TextWriter Status
        {
            get { return _streamwriter; }
        }

        public override double Maximum
        {
            get { return _max; }
            set { _max = value; }
        }

        public override double Value
        {
            get { return _value; }
            set { _value = value; }
        }

        public override void Increase(double value)
        {
            _value += value;
        }
    }

    /// <summary>
    /// Plain data holder with no validation. Master and Slave are null until they are assigned.
    /// </summary>
    public class SynchronizationResult
    {
        private string _name;
        private DateTime _date;
        private TimeSpan _duration;

        private Changelist _master;
        private Changelist _slave;

        private DateTime _starthorizon;
        private DateTime _endhorizon;

        public SynchronizationResult()
        {
        }

        public Changelist Master
        {
            get { return _master; }
            set { _master = value; }
        }

        public Changelist Slave
        {
            get { return _slave; }
            set { _slave = value; }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public DateTime Date
        {
            get { return _date; }
            set { _date = value; }
        }

        public TimeSpan Duration
        {
            get { return _duration; }
            set { _duration = value; }
        }

        public DateTime StartHorizon
        {
            get { return _starthorizon; }
            set { _starthorizon = value; }
        }

        public DateTime EndHorizon
        {
            get { return _endhorizon; }
            set { _endhorizon = value; }
        }
    }

    public class Changelist
    {
        private int _insert;
        private int _update;
        private int _delete;

        public Changelist()
        {
        }

        /// <summary>
        /// Parameter order is insert, update, delete, which differs from the order of the
        /// assignments below.
        /// </summary>
        public Changelist(int insert, int update, int delete)
        {
            _insert = insert;
            _delete = delete;
            _update = update;
        }

        public int Insert
        {
            get { return _insert; }
            set { _insert = value; }
        }

        public int Update
        {
            get { return _update; }
            set { _update = value; }
        }

        public int Delete
        {
            get { return _delete; }
            set { _delete = value; }
        }
    }

    public class TextBlockStreamWriter : TextWriter
    {
        private TextBlock _output;

        private string _line = "";

        public TextBlockStreamWriter(TextBlock output)
        {
            _output = output;
        }

        /// <summary>
        /// TextWriter's other Write overloads route here one character at a time, so this builds
        /// the current line. On '\n' the TextBlock text is replaced rather than appended. For
        /// example, Write("ab\ncd") shows "ab" and keeps "cd" pending. A '\r' written before '\n'
        /// stays at the end of the shown text.
        /// </summary>
        public override void Write(char value)
        {
            base.Write(value);
            if (value.ToString() == "\n")
            {
                _output.Text = _line;
                _line = "";
                System.Windows.Forms.Application.DoEvents();
            }
            else
            {
                _line = _line + value;
            }
        }

        public override Encoding Encoding
        {
            get { return Encoding.UTF8; }
        }
    }
}
