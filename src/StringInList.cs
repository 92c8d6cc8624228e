/*
 * Attribute carrying a string array for an inspector field, given directly or fetched once, at
 * construction, from a named public static method; errors are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class StringInList : PropertyAttribute
{
    public string[] List { get; private set; }

    public StringInList(params string[] list) // Specifies your list in the inspector
    {
        List = list;
    }

    public delegate string[] GetStringList();
    public StringInList(Type type, string methodName) // Defines where your desired associated function is
    {
        try {
            var method = type.GetMethod(methodName);
            if (method != null)
            {
                // Null target and arguments suit only parameterless static methods; any other
                // return type leaves List null.
                List = method.Invoke(null, null) as string[];
            }
            else
            {
                Debug.LogError("NO SUCH METHOD " + methodName + " FOR " + type);
            }
        }
        catch (Exception e) {
            Debug.LogError("CAN'T CALL " + methodName + " FOR " + type + ": " + e.Message);
        }



    }
}
