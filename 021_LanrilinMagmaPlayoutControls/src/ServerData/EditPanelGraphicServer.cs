/*
 * Editable copy of a graphic server's settings for an edit panel. The parameterless constructor
 * starts a new entry with a local TCP connection and lets the engine type be edited. The copying
 * constructor loads an existing server and locks the engine type. ToGraphicServer builds a new
 * server from the fields, while UpdateGraphicServer writes only Name, Language and Connection back
 * to an existing one.
 */
using Lanrilin.Magma.Playout.Core.GraphicServers;

namespace Lanrilin.Magma.Playout.Controls.ServerData
{
	public class EditPanelGraphicServer
	{
		public string Name { get; set; }
		public string Language { get; set; }
		public GraphicServer.EngineType Engine { get; set; }
		public GraphicServer.ServiceType Service { get; set; }
		public string Connection { get; set; }
		public bool AllowEngineTypeEditing { get; set; }

		/// <summary>
		/// The new server is created disabled unless the caller passes true.
		/// </summary>
		public GraphicServer ToGraphicServer(bool enabled = false)
		{
			return GraphicServer.CreateNew(Name, Language, Engine, Connection, enabled, Service);
		}

		public EditPanelGraphicServer()
		{
			Connection = "tcp://127.0.0.1:54227";
			AllowEngineTypeEditing = true;
		}

		public EditPanelGraphicServer(GraphicServer gs)
		{
			Name = gs.Name;
			Language = gs.Language;
			Engine = gs.Engine;
			Connection = gs.ServerComm.Connection;

			Service = gs.Service;

			// Engine editing is turned off for an existing server, and UpdateGraphicServer does
			// not copy Engine or Service back to it.
			AllowEngineTypeEditing = false;  
		}

		public void UpdateGraphicServer(GraphicServer gs)
		{
			gs.Name = this.Name;
			gs.Language = this.Language;
			gs.ServerComm.Connection = this.Connection;
		}
	}
}
