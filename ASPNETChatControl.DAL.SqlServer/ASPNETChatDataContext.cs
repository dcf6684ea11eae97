/*
 * Gives LINQ to SQL access to the chat database through typed tables for contact statuses,
 * messages and sessions. Callers pass either a connection string or an open connection. Mapping
 * comes from attributes on the entity classes unless a mapping source is passed in.
 */
namespace ASPNETChatControl.DAL.SqlServer
{
	using System.Data.Linq;
	using System.Data.Linq.Mapping;
	using System.Data;
	using System.Linq.Expressions;

	[global::System.Data.Linq.Mapping.DatabaseAttribute(Name="ASPNETChatDB")]
	public class ASPNETChatDataContext : System.Data.Linq.DataContext
	{
		
		/// <summary>
		/// Shared by every instance built without an explicit mapping source, so the
		/// attribute-derived model is built once and reused across contexts.
		/// </summary>
		private static System.Data.Linq.Mapping.MappingSource mappingSource = new AttributeMappingSource();
		
    public ASPNETChatDataContext(string connection) : 
    			base(connection, mappingSource)
    {
    }
    
    public ASPNETChatDataContext(System.Data.IDbConnection connection) : 
    			base(connection, mappingSource)
    {
    }
    
    public ASPNETChatDataContext(string connection, System.Data.Linq.Mapping.MappingSource mappingSource) : 
    			base(connection, mappingSource)
    {
    }
    
    public ASPNETChatDataContext(System.Data.IDbConnection connection, System.Data.Linq.Mapping.MappingSource mappingSource) : 
    			base(connection, mappingSource)
    {
    }
    
		public System.Data.Linq.Table<LastContactStatus> LastContactStatus
		{
			get
			{
				// Queries on the returned table run against the database only when enumerated.
				return this.GetTable<LastContactStatus>();
			}
		}
		
		public System.Data.Linq.Table<Message> Messages
		{
			get
			{
				return this.GetTable<Message>();
			}
		}
		
		public System.Data.Linq.Table<Session> Sessions
		{
			get
			{
				return this.GetTable<Session>();
			}
		}
	}
}
