/*
 * Contract for form storage: base Mongo repository operations plus lookup by name and active forms
 * per project.
 */
using Lanrilin.Gfx.Anchor.Data.Model;
using System.Collections.Generic;

namespace Lanrilin.Gfx.Anchor.Data.Repository
{
    public interface IFormRepository : global::Repository.Mongo.IRepository<Form>
    {
        Form GetByName(string name);
        List<Form> GetActiveForms(string project);
    }
}
