using System;

namespace DalvaNex.Client.Helpers
{
    /// <summary>
    /// Holds callbacks that a validating control calls: one to ask whether custom validation
    /// applies, one to report the result.
    /// </summary>
    public class CustomValidation
    {
        /// <summary>
        /// An <see cref="Func{TResult}"/> to determine if validation is required
        /// </summary>
        public Func<CustomValidationRequirement> CustomValidationRequirement { get; set; }
        /// <summary>
        /// An <see cref="Action{T}"/> to determine if validation is successful
        /// </summary>
        public Action<CustomValidationOutcome> CustomValidationOutcome { get; set; }
    }

    /// <summary>
    /// Controls whether custom validation should be performed
    /// </summary>
    public class CustomValidationRequirement
    {
        /// <summary>
        /// Whether to perform custom validation
        /// </summary>
        public bool ValidationRequired { get; set; }
        /// <summary>
        /// Output to determine whether to perform <see cref="CustomValidationOutcome"/>
        /// </summary>
        public bool ValidationOutcome { get; set; }
        /// <summary>
        /// Only the name shows this is a message key; nothing here reads it.
        /// </summary>
        public string WarningMessageKey { get; set; }
    }

    /// <summary>
    /// Controls the outcome whether custom validation succeeded
    /// </summary>
    public class CustomValidationOutcome
    {
        /// <summary>
        /// Whether custom validation was performed
        /// </summary>
        public bool PerformedValidation { get; set; }
        /// <summary>
        /// Whether the custom validation was successful
        /// </summary>
        public bool ValidationSucceeded { get; set; }
    }
}
