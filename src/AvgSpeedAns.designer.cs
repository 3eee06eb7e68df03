namespace ZalsaTro
{
    public partial class AvgSpeedAns
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
