namespace ZalsaTro
{
    public partial class AHTServiceInvoke
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
