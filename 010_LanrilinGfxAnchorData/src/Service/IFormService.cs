/*
 * Contract for form operations: save a form, fetch forms by name or project, and find controls by
 * UI path.
 */
using Lanrilin.Gfx.Anchor.Data.Model;
using System.Collections.Generic;

namespace Lanrilin.Gfx.Anchor.Data.Service
{
    public interface IFormService
    {
        bool Update(Form entity);
        Form GetByName(string name);
        IEnumerable<Form> GetActiveForms(string project);
        IEnumerable<GraphicControl> GetGraphicControls(string uiPath);
    }
}
