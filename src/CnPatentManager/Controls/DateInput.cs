using System.Windows.Controls;

namespace CnPatentManager.Controls;

/// <summary>日期输入框：可键入或下拉选择，SelectedDate / SelectedDateChanged 沿用 DatePicker。</summary>
public class DateInput : DatePicker
{
}
