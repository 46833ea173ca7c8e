/*
 * Plain classes for a nested JSON reply: PepifyData.data holds table_records, whose edges each
 * wrap one node carrying an id, a title and record fields, each a name, a value and a typed field.
 */
using System.Collections.Generic;

public class PepifyResponse
{
    public PepifyTableRecords table_records { get; set; }
}

public class PepifyEdge
{
    public PepifyNode node { get; set; }
}

public class PepifyField
{
    public string type { get; set; }
}

public class PepifyNode
{
    public string id { get; set; }
    public string title { get; set; }
    public List<PepifyRecordField> record_fields { get; set; }
}

public class PepifyRecordField
{
    public string name { get; set; }
    public string value { get; set; }
    public PepifyField field { get; set; }
}

public class PepifyData
{
    public PepifyResponse data { get; set; }
}

public class PepifyTableRecords
{
    public List<PepifyEdge> edges { get; set; }
}
