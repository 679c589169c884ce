/*
 * Wraps a FieldsDefinition so it can be passed as an IFieldsDefiner. GetFieldsDefinition returns
 * the same instance it was given.
 */
namespace Lanrilin.Framework.ISC.Data.Structure
{
    public class FieldContainer: IFieldsDefiner
    {
        private FieldsDefinition fields;

        public FieldContainer(FieldsDefinition fields)
        {
            this.fields = fields;
        }

        public FieldsDefinition GetFieldsDefinition()
        {
            return fields;
        }
    }
}
