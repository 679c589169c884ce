using Lanrilin.Gfx.Anchor.Data.Model;
using Lanrilin.Gfx.Anchor.Data.Repository;
using System.Collections.Generic;
using System.Linq;

namespace Lanrilin.Gfx.Anchor.Data.Service
{
    public class FormService : IFormService
    {
        private readonly IFormRepository _repository;

        public FormService(IFormRepository repository)
        {
            _repository = repository;
        }

        /// <summary>
        /// An entity with controls is always replaced; one without controls is inserted if its Id
        /// is not stored yet, otherwise replaced. Each control is stamped with the form name first,
        /// as FormRepository.Update does, so GetLink and GetPreview build paths from it.
        /// </summary>
        public bool Update(Form entity)
        {
            entity.Controls?.ForEach(control => control.Form = entity.Name);
            if(entity.Controls == null || !entity.Controls.Any()) //controllo non presente, verifico se il form non esiste e faccio insert
            {
                var f = _repository.Get(entity.Id);
                if (f == null) //se il form non esisteva, faccio insert in caso sia il primo salvataggio.
                {
                    _repository.Insert(entity);
                    return true;
                }
            }

            // Reached for every entity with controls, and for a control-less entity that already
            // exists.
            return _repository.Replace(entity);  //altrimenti faccio replace
        }

        public IEnumerable<Form> GetActiveForms(string project)
        {
            return _repository.GetActiveForms(project);
        }

        public Form GetByName(string name)
        {
            return _repository.GetByName(name);
        }

        public IEnumerable<GraphicControl> GetGraphicControls(string uiPath)
        {
            // The filter picks forms holding a matching control; the SelectMany then yields only
            // those controls, one form may give several.
            return _repository.Find(i => i.Controls != null && i.Controls.Any(j => j.UIPath == uiPath))
                              .SelectMany(i => i.Controls.Where(j => j.UIPath == uiPath));
        }
    }
}
