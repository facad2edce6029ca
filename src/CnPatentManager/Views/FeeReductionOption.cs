/*
 * Pairs a fee-reduction ratio value with the label shown for it.
 */
namespace CnPatentManager.Views
{
    /// <summary>
    /// 费减比例选项：值与展示文本。
    /// </summary>
    public class FeeReductionOption
    {
        public decimal Value { get; set; }
        public string Label { get; set; } = string.Empty;
    }
}
