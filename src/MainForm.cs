/*
 * Shows a small status window with a text box and a hidden START button that react to status
 * codes. On load it builds a StatusUpdater, gives it ShowStatus as its callback, starts its Run
 * method on a separate thread and labels the button from GetString(0).
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

public sealed partial class MainForm : Form
{
  private Thread workerThread;

  private MainForm.StatusUpdater statusUpdater;

  private IContainer components;

  private TextBox textBox3;

  private Button button1;

  public MainForm()
  {
    this.InitializeComponent();
  }

  private void MainForm_Load(object sender, EventArgs e)
  {
    this.statusUpdater = new MainForm.StatusUpdater(this);

    this.statusUpdater.SetCallback(new StatusCallback(this.ShowStatus));

    // Run executes on its own thread, so Load returns and the form keeps processing its messages.
    this.workerThread = new Thread(new ThreadStart(this.statusUpdater.Run));

    this.workerThread.Start();

    this.button1.Text = this.statusUpdater.GetString(0);
  }

  /// <summary>
  /// Status 1 shows the message in a box and then takes the same path as a START click, which
  /// closes the form. Status 2 only reveals the hidden button. Any other code just updates the
  /// text.
  /// </summary>
  public void ShowStatus(int status, string message)
  {
    this.textBox3.Text = message;
    if (status == 1)
    {
      MessageBox.Show(message);
      this.button1_Click(null, null);
    }
    if (status != 2)
      return;
    this.button1.Visible = true;
  }

  /// <summary>
  /// The program at Program.ApplicationPath is started only when Program.LaunchMode is non-empty. A
  /// start failure is shown in a message box, but the form closes either way.
  /// </summary>
  private void button1_Click(object sender, EventArgs e)
  {
    try
    {
      if (Program.LaunchMode != "")
      {
        Process.Start(Program.ApplicationPath);
      }
    }
    catch (Exception exception) { MessageBox.Show(exception.Message); }

    this.Close();
  }

  protected override void Dispose(bool disposing)
  {
    if (disposing && this.components != null)
      this.components.Dispose();
    base.Dispose(disposing);
  }

  private void InitializeComponent()
  {
    this.textBox3 = new TextBox();
    this.button1 = new Button();
    this.SuspendLayout();
    this.textBox3.BackColor = System.Drawing.Color.DimGray;
    this.textBox3.Font = new System.Drawing.Font("MS UI Gothic", 20f, System.Drawing.FontStyle.Regular, GraphicsUnit.Point, (byte) 128);
    this.textBox3.ForeColor = System.Drawing.Color.White;
    this.textBox3.Location = new System.Drawing.Point(25, 12);
    this.textBox3.Multiline = true;
    this.textBox3.Name = "textBox3";
    this.textBox3.Size = new System.Drawing.Size(548, 183);
    this.textBox3.TabIndex = 0;
    this.button1.FlatStyle = FlatStyle.Flat;
    this.button1.Font = new System.Drawing.Font("MS UI Gothic", 20f, System.Drawing.FontStyle.Regular, GraphicsUnit.Point, (byte) 128);
    this.button1.ForeColor = System.Drawing.Color.White;
    this.button1.Location = new System.Drawing.Point(25, 218);
    this.button1.Name = "button1";
    this.button1.Size = new System.Drawing.Size(161, 46);
    this.button1.TabIndex = 1;
    this.button1.Text = "START";
    this.button1.UseVisualStyleBackColor = true;
    this.button1.Visible = false;
    this.button1.Click += new EventHandler(this.button1_Click);
    this.AutoScaleDimensions = new SizeF(6f, 12f);
    this.AutoScaleMode = AutoScaleMode.Font;
    this.BackColor = System.Drawing.Color.Black;
    this.ClientSize = new System.Drawing.Size(598, 276);
    this.ControlBox = false;
    this.Controls.Add(this.button1);
    this.Controls.Add(this.textBox3);
    this.Name = "Form2";
    this.Text = "Update";
    this.Load += new EventHandler(this.MainForm_Load);
    this.PreviewKeyDown += new PreviewKeyDownEventHandler(this.MainForm_PreviewKeyDown);
    this.ResumeLayout(false);
    this.PerformLayout();
  }

  protected override void WndProc(ref Message m)
  {
    base.WndProc(ref m);
  }

  private void MainForm_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
  {
  }

  public sealed partial class StatusUpdater
  {
    public bool IsDone;

    private StatusCallback callback;

    private Form owner;

    public StatusUpdater(Form owner)
    {
      this.owner = owner;
    }
  }
}
