namespace ZalsaTro
{
    public partial class AveargeHold
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
