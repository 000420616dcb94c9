using System.Threading.Tasks;
using DalvaNex.Client.Enums;
using DalvaNex.Client.Models;

namespace DalvaNex.Client.Interfaces
{
    /// <summary>
    /// Runs business rules against the current job data and wizard.
    /// </summary>
    public interface IBusinessRuleHelperService
    {
        bool IsScaffolding { get; set; }
        IFieldHelperService FieldHelper { get; set; }
        JobMasterView JobData { get; set; }
        IWizardControl WizardControl { get; set; }

        /// <summary>
        /// isScaffolding defaults to false; it is passed per call as well as held in IsScaffolding.
        /// </summary>
        Task<bool> FireBusinessRules(
            System.Collections.Generic.List<BusinessRuleView> businessRules,
            int pageFieldId,
            string controlValue,
            BusinessRuleCategoryType businessRuleCategory,
            TriggerEventType eventType,
            bool isScaffolding = false);

        /// <summary>
        /// This will work such that if a job component is present in a string without an explicit index defined by []
        /// </summary>
        /// <param name="macro">eg [GetSum(1, "Partial Pay Rate") ]</param>
        Task<string> ExpandMacro(string macro);

        /// <summary>
        /// The boolean reports whether the message was published.
        /// </summary>
        bool PublishMessage(IMessage message);
    }
}
