/*
 * Data shapes for forms, projects, roles, samples, scripts and users: Form, Project, Role, Sample,
 * Script and User extend Repository.Mongo.Entity, and each has its own repository. GraphicControl,
 * ScriptDefinition, Template, SamplesList, SampleContentList and ScriptHistory are embedded in
 * them as lists. A Form owns its GraphicControl list, and each control keeps the owning form's
 * name in its Form property. FormRepository.Update and FormService.Update fill that property
 * before saving, and GetLink and GetPreview build their strings from it. Form, Project and
 * GraphicControl start active because IsActive defaults to true.
 */
using System;
using System.Collections.Generic;

namespace Lanrilin.Gfx.Anchor.Data.Model
{
    public class Form : global::Repository.Mongo.Entity
    {
        public string Project { get; set; }
        public string ProjectId { get; set; }
        public string Name { get; set; }
        public List<GraphicControl> Controls { get; set; }
        /// <summary>
        /// Defaults to true, so a new form appears in GetActiveForms and GetByName until it is
        /// deactivated.
        /// </summary>
        public bool IsActive { get; set; } = true;
    }

    public class GraphicControl
    {
        public int ControlId { get; set; }
        public int Order { get; set; }
        public string FunctionName { get; set; }
        public string Description { get; set; }
        public string Hint { get; set; }
        public string UIPath { get; set; }
        public List<string> Styles { get; set; }
        public string SampleId { get; set; }
        public List<SamplesList> Samples { get; set; }
        /// <summary>
        /// Holds the owning form's name and is overwritten from Form.Name by the repository and
        /// service updates, so a value set here directly is lost on save.
        /// </summary>
        public string Form { get; set; }
        public List<ScriptDefinition> Scripts { get; set; }
        public bool IsActive { get; set; } = true;

        /// <summary>
        /// For Form "Main", ControlId 3 and style "dark" this gives "Main-3-dark"; a null Form or
        /// style leaves that segment empty.
        /// </summary>
        public string GetLink(string style)
        {
            return $"{Form}-{ControlId}-{style}";
        }

        /// <summary>
        /// The same inputs give "Main/3.dark.jpg", a relative image path with the form name as the
        /// folder.
        /// </summary>
        public string GetPreview(string style)
        {
            return $"{Form}/{ControlId}.{style}.jpg";
        }
    }

    public class Project : global::Repository.Mongo.Entity
    {
        public string Name { get; set; }
        public bool IsActive { get; set; } = true;
    }

    public class Role : global::Repository.Mongo.Entity
    {
        public string Name { get; set; }
        public List<string> Projects { get; set; }
        public List<RightType> Rights { get; set; }
    }

    [Serializable]
    public class Sample : global::Repository.Mongo.Entity
    {
        public SampleType Type { get; set; }
        public string Content { get; set; }
        public string SampleId { get; set; }
        public List<SampleContentList> SampleContentList { get; set; }

    }

    public class SampleContentList
    {
        public string Content { get; set; }
        public string SampleId { get; set; }

    }

    public class SamplesList
    {
        public string SampleName { get; set; }
        public string SampleId { get; set; }
    }

    public class Script : global::Repository.Mongo.Entity
    {
        public string ModifiedBy { get; set; }
        public string Content { get; set; }
        public List<Template> Templates { get; set; }
        public List<ScriptHistory> History { get; set; }
    }

    public class ScriptHistory
    {
        public DateTime ModifiedDate { get; set; }
        public string ModifiedBy { get; set; }
        public string HistoryId { get; set; }
    }

    public class ScriptDefinition
    {
        public string DefinitionId { get; set; }
        public string Style { get; set; }
        public string Name { get; set; }
        public bool HasPreview { get; set; }
        public string ScriptId { get; set; }
        public string ControlId { get; set; }
        public string TemplateId { get; set; }
    }

    public class Template
    {
        public TemplateType Type { get; set; }   //0 field, 1 cell
        public string Group { get; set; }
        public string Name { get; set; }
        public string Definition { get; set; }
        public int Index { get; set; }
        public object Tag { get; set; }
        public object Value { get; set; }
    }

    public class User : global::Repository.Mongo.Entity
    {
        public string Email { get; set; }
        public bool IsMaster { get; set; }
        public List<string> Roles { get; set; }
    }

    /// <summary>
    /// Explicit numbers fix each right's integer value, so members can be reordered without
    /// changing it.
    /// </summary>
    public enum RightType
    {
        Admin = 0,
        Read = 1,
        Write = 2,
        Delete = 3,
        Publish = 4
    }

    public enum SampleType
    {
        Xml = 0,
        Json = 1,
        Text = 2
    }

    /// <summary>
    /// Other is 9, leaving a gap after Cell; the inline comment on Template.Type names only 0 and
    /// 1.
    /// </summary>
    public enum TemplateType
    {
        Field = 0,
        Cell = 1,
        Other = 9
    }
}
