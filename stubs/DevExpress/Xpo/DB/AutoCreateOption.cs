// Stand-in for DevExpress.Xpo.DB.AutoCreateOption (DevExpress XPO, not available here): only the members this program calls.

namespace DevExpress.Xpo.DB;

public enum AutoCreateOption
{
    DatabaseAndSchema, SchemaOnly, None, SchemaAlreadyExists
}
