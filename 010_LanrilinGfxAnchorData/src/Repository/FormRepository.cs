/*
 * Mongo repository for the "forms" collection that adds active-only lookups and an Update that
 * stamps each control with the form name before the base update.
 */
using Lanrilin.Gfx.Anchor.Data.Model;
using System.Collections.Generic;
using System.Linq;

namespace Lanrilin.Gfx.Anchor.Data.Repository
{
    public class FormRepository :
        global::Repository.Mongo.Repository<Form>,
        IFormRepository
    {
        public FormRepository(string connectionString) : base(connectionString, "forms")
        {
        }

        public List<Form> GetActiveForms(string project)
        {
            var forms = Find(i => i.Project == project && i.IsActive);

            // If Find returns null, the result stays null instead of throwing.
            return forms?.ToList();
        }

        public Form GetByName(string name)
        {
            return Last(i => i.Name == name && i.IsActive);
        }

        public void Update(Form entity)
        {
            // A form with no control list goes straight to the base update.
            if (entity.Controls != null)
            {
                foreach (var control in entity.Controls)
                {
                    control.Form = entity.Name;
                }
            }

            base.Update(entity);
        }
    }
}
