/*
 * Holds one named set of process metadata, stored in LiteDB under an ObjectId. Data annotations
 * validate and label it, taking display names and error messages from resource classes. Name and
 * OperationId are required, and the other text fields are free-form strings.
 */
using LiteDB;
using Eldatix.Mitedor.BrameNia.ClientBackend.Localization;
using System;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ProcessMetadata
{
    public class ProcessMetadataPreset
    {
        private ObjectId _id;

        /// <summary>
        /// Excluded from JSON serialization, so the database id does not travel with serialized
        /// presets.
        /// </summary>
        [JsonIgnore]
        public ObjectId Id { get => _id; set => _id = value; }

        /// <summary>
        /// Nullable so that a preset never logged or run holds no value rather than a default date
        /// or zero.
        /// </summary>
        public DateTime? LastLogged { get; set; }

        public int? RunCount { get; set; }

        [Display(ResourceType = typeof(ProcessMetatadaPropertyNames), Name = nameof(ProcessMetatadaPropertyNames.PresetName))]
        [Required(ErrorMessageResourceName = nameof(ValidationResources.Required), ErrorMessageResourceType = typeof(ValidationResources))]
        public string Name { get; set; }

        public string ProcessId { get; set; }

        [Display(ResourceType = typeof(ProcessMetatadaPropertyNames), Name = nameof(ProcessMetatadaPropertyNames.OperationId))]
        [Required(ErrorMessageResourceName = nameof(ValidationResources.Required), ErrorMessageResourceType = typeof(ValidationResources))]
        public string OperationId { get; set; }

        [Display(ResourceType = typeof(ProcessMetatadaPropertyNames), Name = nameof(ProcessMetatadaPropertyNames.ComponentName))]
        public string ComponentName { get; set; }

        public string ProcessDescription { get; set; }

        public string ProgramName { get; set; }

        public string Material { get; set; }

        public string CuttingDepth { get; set; }

        public string CuttingSpeed { get; set; }

        public string Feed { get; set; }

        public string Insert { get; set; }

        public string CuttingHead { get; set; }
    }
}
