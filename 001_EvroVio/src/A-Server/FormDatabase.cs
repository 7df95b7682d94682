/*
 * Shows a modal prompt with a single-line text box and reports whether the user confirmed it,
 * returning the typed text only in that case. The OK button and the Enter key set the accept flag
 * before closing, while Cancel or closing the window leave it false.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace EvroVio
{
  /// <summary>
  /// Summary description for InputTextPanel.
  /// </summary>
  public partial class InputTextPanel : System.Windows.Forms.Form
  {
    private System.Windows.Forms.TextBox edContext;
    private System.Windows.Forms.Button btnOK;
    private System.Windows.Forms.Button btnCancel;
    /// <summary>
    /// Set by btnOK_Click or edContext_KeyPress just before Close, and read by Dialog after
    /// ShowDialog returns.
    /// </summary>
    private bool flAccept;

    public InputTextPanel()
    {
      //
      // Required for Windows Form Designer support
      //
      InitializeComponent();
    }

    public bool Dialog(out string Context)
    {
      Context = "";
      flAccept = false;
      ShowDialog();

      if (flAccept)
      {
        Context = edContext.Text;
        return true;
      }
      else
        return false;
    }

    private void btnCancel_Click(object sender, System.EventArgs e)
    {
      Close();
    }

    private void btnOK_Click(object sender, System.EventArgs e)
    {
      flAccept = true;
      Close();
    }

    private void edContext_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
    {
      if (e.KeyChar == '\r')
      {
        flAccept = true;
        Close();
      }
    }
  }
}
