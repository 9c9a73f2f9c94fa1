using System.Resources;
using System.Windows;

namespace DralaVia.Wizards
{
    /// <summary>
    /// Wizard結果
    /// </summary>
    public enum WizardResult
    {
        /// <summary>
        /// 精靈作業被取消
        /// </summary>
        WizardCancel = 0,
        /// <summary>
        /// 精靈作業成功進入下一步或完成
        /// </summary>
        WizardSuccess,
        /// <summary>
        /// 精靈作業過程發生錯誤
        /// </summary>
        WizardFail,
    }
}
