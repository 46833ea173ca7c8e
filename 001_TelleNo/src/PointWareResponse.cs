/*
 * Plain classes for a JSON reply holding a list of asset records. Each Record carries scalar
 * inventory values plus lists of fields, occurrences, disks, network adapters and monitors. The
 * types hold data only, and nothing here parses, checks or converts values.
 */
using System.Collections.Generic;

public class Adapter
{
    public string mac { get; set; }
    public string name { get; set; }
    public string ip { get; set; }
}

/// <summary>
/// One disk of a record. total is non-nullable, so it reads 0 when never set, while free and the
/// health counters are nullable and stay null when no value was supplied, letting a caller tell an
/// absent value from zero.
/// </summary>
public class Disk
{
    public string name { get; set; }
    public string type { get; set; }
    public bool primary { get; set; }
    public string serie { get; set; }
    public double total { get; set; }
    public double? free { get; set; }
    public int? celsius { get; set; }
    public int? badBlocks { get; set; }
    public int? seekErrors { get; set; }
    public int? paramOnHours { get; set; }
    public int? remaining { get; set; }
    public int? health { get; set; }
    public bool remove { get; set; }
}

public class Field
{
    public string type { get; set; }
}

public class Monitor
{
    public string type { get; set; }
    public string name { get; set; }
    public bool remove { get; set; }
}

/// <summary>
/// Dates are kept as raw strings, not parsed. fmtStatus and fmtDate are typed object, so they can
/// hold whatever JSON type arrives, for example a string, a number or null.
/// </summary>
public class Occurrency
{
    public int id { get; set; }
    public int idOccurrency { get; set; }
    public string date { get; set; }
    public string description { get; set; }
    public int idUser { get; set; }
    public bool? format { get; set; }
    public object fmtStatus { get; set; }
    public object fmtDate { get; set; }
    public int? idVendor { get; set; }
    public string returnDate { get; set; }
    public string forecastDate { get; set; }
    public string occurrencyDescription { get; set; }
}

/// <summary>
/// One entry of PointWareResponse.records. Most numeric members are non-nullable and read 0 when
/// not set; only vincPerson, depreciationS, purchaseValue and depreciationR can be null. Dates such
/// as dateOfInclusion, lastInventory and warrantyDate stay strings.
/// </summary>
public class Record
{
    public int id { get; set; }
    public int status { get; set; }
    public string name { get; set; }
    public int idEquipmentClass { get; set; }
    public string dateOfInclusion { get; set; }
    public string lastInventory { get; set; }
    public int idSite { get; set; }
    public int idDepartment { get; set; }
    public int idPerson { get; set; }
    public int idLogon { get; set; }
    public string manufacturer { get; set; }
    public string model { get; set; }
    public string series { get; set; }
    public string cpu { get; set; }
    public double ram { get; set; }
    public int averageRam { get; set; }
    public double hd { get; set; }
    public double freeHd { get; set; }
    public double hd2 { get; set; }
    public double freeHd2 { get; set; }
    public int idOs { get; set; }
    public string host { get; set; }
    public string domain { get; set; }
    public string mac { get; set; }
    public string tcpIp { get; set; }
    public int idCompany { get; set; }
    public string latitude { get; set; }
    public string longitute { get; set; }
    public string descOs { get; set; }
    public int idPlatform { get; set; }
    public string platformDescription { get; set; }
    public int identification { get; set; }
    public int celsius { get; set; }
    public int health { get; set; }
    public int health2 { get; set; }
    public int performance { get; set; }
    public int idGeofence { get; set; }
    public int idFenceSituation { get; set; }
    public int idArea { get; set; }
    public string assetId { get; set; }
    /// <summary>
    /// These lists stay null, not empty, if never assigned, so code walking disks or adapters
    /// should check for null first.
    /// </summary>
    public List<Field> fields { get; set; }
    public List<Occurrency> occurrencies { get; set; }
    public List<Disk> disks { get; set; }
    public List<Adapter> adapters { get; set; }
    public List<Monitor> monitors { get; set; }
    public double depreciationM { get; set; }
    public int averageCpu { get; set; }
    public string warrantyDate { get; set; }
    public string antivirusName { get; set; }
    public string invoice { get; set; }
    public string comments { get; set; }
    public bool manual { get; set; }
    public int? vincPerson { get; set; }
    public double? depreciationS { get; set; }
    public string purchaseDate { get; set; }
    public double? purchaseValue { get; set; }
    public double? depreciationR { get; set; }
}

/// <summary>
/// Top-level wrapper: the whole reply is a single records list.
/// </summary>
public class PointWareResponse
{
    public List<Record> records { get; set; }
}
