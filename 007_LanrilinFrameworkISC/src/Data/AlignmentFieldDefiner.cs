/*
 * Declares the shared schema for alignment metadata: eight field definitions whose names start
 * with two underscores, the AlignmentFields array that AlignableItem uses to tell metadata key
 * segments from content ones, and two non-unique key definitions over those fields.
 */
using System;

using Lanrilin.Framework.ISC.Data.Structure;
using Lanrilin.Framework.ISC.Data.Types;

namespace Lanrilin.Framework.ISC.Data
{
    /// <summary>
    /// Definizioni dei campi e delle chiavi usati per l'alignment.
    /// </summary>
    internal static class AlignmentFieldDefiner
    {
        public static string CheckpointKeyName = "SK_Checkpoint";
        public static string InternalKeyKeyName = "SK_InternalKey";
        public static string PartitionKeyName = "SK_PartitionKey";

        public static FieldDefinition InternalKeyField = new FieldDefinition("__InternalKey", typeof(Int64));
        public static FieldDefinition VersionField = new FieldDefinition("__Version", typeof(Int64));
        public static FieldDefinition CreatedField = new FieldDefinition("__Created", typeof(DateTime));
        public static FieldDefinition CreatedByField = new FieldDefinition("__CreatedBy", 70);
        public static FieldDefinition LastUpdatedField = new FieldDefinition("__LastUpdated", typeof(DateTime));
        public static FieldDefinition LastUpdatedByField = new FieldDefinition("__LastUpdatedBy", 70);
        public static FieldDefinition ChangesField = new FieldDefinition("__Changes", typeof(Int32));
        public static FieldDefinition LastOperationField = new FieldDefinition("__LastOperation", typeof(Int32));

        /// <summary>
        /// Membership in this array, checked with Contains, is what routes a key segment to the
        /// item rather than to its content in GetKeyValues and SetKeyValues.
        /// </summary>
        public static FieldDefinition[] AlignmentFields = new FieldDefinition[]
        {
            InternalKeyField,
            VersionField,
            CreatedField,
            CreatedByField,
            LastUpdatedField,
            LastUpdatedByField,
            ChangesField,
            LastOperationField
        };

        /// <summary>
        /// Orders by Version and then by LastUpdated, both ascending, which is the same pair that a
        /// checkpointer item fills.
        /// </summary>
        public static KeyDefinition CheckpointKeyDefinition = new KeyDefinition(CheckpointKeyName, false, new KeyDefinition.Segment[]
        {
            new KeyDefinition.Segment(VersionField, FieldOrder.Ascending),
            new KeyDefinition.Segment(LastUpdatedField, FieldOrder.Ascending)
        });

        /// <summary>
        /// Non-unique; every live item has InternalKey zero, and only deleted items get negative
        /// values.
        /// </summary>
        public static KeyDefinition InternalKeyKeyDefinition = new KeyDefinition(InternalKeyKeyName, false, new KeyDefinition.Segment[]
        {
            new KeyDefinition.Segment(InternalKeyField, FieldOrder.Ascending)
        });
    }
}
