namespace EvroVio
{
    /// <summary>
    /// Главное окно, в котором размещаются окна серверов (TopLevel = false)
    /// </summary>
    public class TfmEvroVio : System.Windows.Forms.Form
    {
    }
}
