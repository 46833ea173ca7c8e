// Stand-in for iAnywhere.Data.SQLAnywhere.SADataReader (SAP SQL Anywhere, not available here): the reader type the
// program declares; no command of this stand-in ever yields one, since its server can't be had.
using System.Data.Common;

namespace iAnywhere.Data.SQLAnywhere;

public abstract class SADataReader : DbDataReader
{
}
