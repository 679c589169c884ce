/*
 * Serves forms from the JSON files in the project's "forms" folder. Both lookups load every stored
 * form through FindAll and filter the list in memory.
 */
using System.Collections.Generic;
using System.Linq;
using Lanrilin.Gfx.Anchor.Data.Model;
using Lanrilin.Gfx.Anchor.Data.Repository;

namespace Lanrilin.Gfx.Anchor.Agent.FileRepository
{
    public class FormFileRepository : BaseFileRepository<Form>, IFormRepository
    {
        public FormFileRepository(string projectName) : base(projectName, "forms")
        {
        }

        /// <summary>
        /// Matches each form's own Project field, which is separate from the projectName that chose
        /// the folder. Inactive forms are left out, and the order follows file enumeration.
        /// </summary>
        public List<Form> GetActiveForms(string project)
        {
            var items = this.FindAll();

            if (items == null) { return null; }

            var forms = items.Where(i => i.Project == project && i.IsActive);
            if (forms == null) { return null; }

            return forms.ToList();
        }

        public Form GetByName(string name)
        {
            var items = this.FindAll();

            if (items == null) { return null; }

            // Returns null when no form has that name; with duplicate names the first file enumerated
            // wins.
            return items.FirstOrDefault(i => i.Name == name);
        }
    }
}
