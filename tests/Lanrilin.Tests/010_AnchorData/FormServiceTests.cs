using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lanrilin.Gfx.Anchor.Agent.FileRepository;
using Lanrilin.Gfx.Anchor.Data.Model;
using Lanrilin.Gfx.Anchor.Data.Repository;
using Lanrilin.Gfx.Anchor.Data.Service;
using Xunit;

namespace Lanrilin.Tests.AnchorData
{
    public class FormServiceTests
    {
        [Fact]
        public void FormService_SavesAndQueriesForms_InTheMongoAndTheFileStores()
        {
            string project = "Forms" + Guid.NewGuid().ToString("N");
            var file = new FormFileRepository(project);
            foreach (var repository in new IFormRepository[] { new FormRepository("mongodb://127.0.0.1/" + project), file })
            {
                var service = new FormService(repository);
                var form = new Form { Project = "News", Name = "Lower Thirds" };
                Assert.True(service.Update(form));
                form.Controls = new List<GraphicControl> { new GraphicControl { ControlId = 3, UIPath = "gfx/lower" } };
                Assert.True(service.Update(form));
                Assert.True(service.Update(new Form { Project = "News", Name = "Old", IsActive = false }));

                Assert.Equal(new[] { "Lower Thirds" }, service.GetActiveForms("News").Select(f => f.Name));
                Assert.Equal("Lower Thirds-3-red", service.GetByName("Lower Thirds").Controls.Single().GetLink("red"));
                Assert.Equal(3, service.GetGraphicControls("gfx/lower").Single().ControlId);
            }
            Directory.Delete(Path.GetDirectoryName(file.FolderPath), true);
        }

        [Fact]
        public void MongoStore_ReplacesOnlyStoredForms_AndUpdateStampsTheFormNameOnControls()
        {
            var repository = new FormRepository("mongodb://127.0.0.1/forms" + Guid.NewGuid().ToString("N"));
            var form = new Form { Name = "News", Controls = new List<GraphicControl> { new GraphicControl { ControlId = 3 } } };
            Assert.False(new FormService(repository).Update(form));
            Assert.Null(repository.Get(form.Id));

            repository.Insert(form);
            repository.Update(form);
            Assert.Equal("News-3-red", repository.Get(form.Id).Controls[0].GetLink("red"));
        }
    }
}
