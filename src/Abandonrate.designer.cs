namespace ZalsaTro
{
    public partial class Abandonrate
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
