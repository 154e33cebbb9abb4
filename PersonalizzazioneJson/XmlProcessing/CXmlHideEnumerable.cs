namespace PersonalizzazioneJson.XmlProcessing;

/// <summary>
/// Attributo che permette di definire un elemento enumerabile come non enumerabile all'interno del codice XML creato secondo lo standard XML
/// </summary>
#region _CXmlHideEnumerable
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
public class CXmlHideEnumerable : Attribute { }
#endregion
