using System.Reflection;

namespace PersonalizzazioneJson;

public static class CEstensioniType
{
    /// <summary>
    /// Restituisce la lista delle proprietà dichiarate dalla classe e dalle sue classi base, a partire dalla classe base più lontana.
    /// pTipi contiene una lista di tipi da processare: se indicata, vengono restituite solo le proprietà di quei tipi o liste di quei tipi
    /// </summary>
    /// <param name="pTipo">Tipo da analizzare</param>
    /// <param name="pTipi">Tipi delle proprietà da restituire (opzionale)</param>
    #region GetProprietà

    public static List<PropertyInfo> GetProprietà(this Type pTipo, List<Type>? pTipi = null)
    {

        Type? vBaseTipo = pTipo;
        List<PropertyInfo> vProperties = new List<PropertyInfo>();
        Stack<Type> vParentili = new Stack<Type>();

        // The walk stops at object, so object's own members are never returned; a null type yields
        // an empty list.
        while (vBaseTipo != null && vBaseTipo != typeof(object))
        {
            // A stack reverses the chain so the farthest base class comes out first and its
            // properties lead the list.
            vParentili.Push(vBaseTipo);
            vBaseTipo = vBaseTipo.BaseType;
        }

        while (vParentili.Count > 0)
        {
            var curr = vParentili.Pop();

            if (pTipi == null)
            {
                vProperties.AddRange(curr.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly));

                continue;
            }

            // A property qualifies when its type is assignable to a requested type, or it is a
            // List<> whose element type is; other collection types such as arrays do not qualify.
            vProperties.AddRange(curr.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly).Where(x => pTipi.Any(t => t.IsAssignableFrom(x.PropertyType) || (x.PropertyType.IsGenericType && x.PropertyType.GetGenericTypeDefinition() == typeof(List<>) && t.IsAssignableFrom(x.PropertyType.GetGenericArguments()[0])))));
        }

        return vProperties;
    }
    #endregion

    #region GetProprietà<T>
    public static List<PropertyInfo> GetProprietà<T>(this Type pTipo)
    {
        // Passes a one-element filter, so only properties of type T, its subtypes, or List<> of
        // them are returned.
        return GetProprietà(pTipo, new List<Type> { typeof(T) });
    }
    #endregion

    /// <summary>
    /// Restituisce se l'istanza è di IEnumerable&lt;T>
    /// </summary>
    #region IsGenericEnumerable
    public static bool IsGenericEnumerable(this Type pTipo)
    {
        // Requires the type itself to be generic, so a non-generic class implementing
        // IEnumerable<T>, or an array, returns false.
        return pTipo.IsGenericType && pTipo.GetInterfaces().Append(pTipo).Any(i =>
                                                                   i.IsGenericType &&
                                                                   i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
    }
    #endregion

    /// <summary>
    /// Confronta le proprietà di un oggetto con i valori di DEFAULT di un oggetto della sua tipologia
    /// </summary>
    #region Is DefaultInstance
    public static bool IsDefaultInstance<T>(T? obj)
    {
        // Se l'oggetto è nullo, restituisci true
        if (obj == null)
            return true;

        // Recupera le proprietà e verifica ciascuna confrontandola con il valore di default
        foreach (PropertyInfo prop in CEstensioniType.GetProprietà(typeof(T)))
        {
            object? value = prop.GetValue(obj);

            // Strings count as default when null or empty, since Activator cannot create a string
            // to compare against.
            if (prop.PropertyType == typeof(string))
            {
                if (String.IsNullOrEmpty(value as string))
                    continue;
                else
                    return false;
            }

            // The comparison is against a fresh default instance; a non-null value of a type that
            // cannot be created that way (interface, abstract, no parameterless constructor) is
            // not a default.
            if (value == null || (!prop.PropertyType.IsAbstract && (prop.PropertyType.IsValueType || prop.PropertyType.GetConstructor(Type.EmptyTypes) != null)
                && value.Equals(Activator.CreateInstance(prop.PropertyType))))
            {
                continue;
            }
            else
                return false;
        }

        return true;
    }
    #endregion


}
