// Stand-in du moteur : JsonUtility, la sérialisation JSON des champs publics
// (types [Serializable] pour les champs imbriqués), comme le jeu l'appelle.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            using var flux = new MemoryStream();
            using (var w = new Utf8JsonWriter(flux, new JsonWriterOptions { Indented = prettyPrint, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                EcrireObjet(w, obj);
            return Encoding.UTF8.GetString(flux.ToArray());
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            using JsonDocument doc = JsonDocument.Parse(json);
            // Arrays, lists and simple types are read as the root here. Unity's JsonUtility
            // accepts only an object type at the root and throws otherwise.
            return Lire(doc.RootElement, type);
        }

        /// <summary>Recouvre les champs de l'objet que le JSON nomme ; les autres restent.</summary>
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json)) return;
            using JsonDocument doc = JsonDocument.Parse(json);
            Remplir(doc.RootElement, objectToOverwrite);
        }

        static IEnumerable<FieldInfo> Champs(Type t)
        {
            if (t.BaseType != null && t.BaseType != typeof(object) && t.BaseType != typeof(ValueType))
                foreach (FieldInfo f in Champs(t.BaseType)) yield return f;
            // Only public fields are taken. Unity's JsonUtility also serializes private fields
            // marked [SerializeField], which this stub leaves out.
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && Serialisable(f.FieldType)) yield return f;
        }

        static bool Simple(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal);

        static Type Element(Type t) => t.IsArray ? t.GetElementType()
            : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;

        static bool Serialisable(Type t)
        {
            Type e = Element(t);
            if (e != null) return Element(e) == null && Serialisable(e);
            return Simple(t) || (t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(t) && !typeof(IEnumerable).IsAssignableFrom(t));
        }

        static void EcrireObjet(Utf8JsonWriter w, object obj)
        {
            w.WriteStartObject();
            foreach (FieldInfo f in Champs(obj.GetType()))
            {
                w.WritePropertyName(f.Name);
                EcrireValeur(w, f.FieldType, f.GetValue(obj));
            }
            w.WriteEndObject();
        }

        static void EcrireValeur(Utf8JsonWriter w, Type t, object v)
        {
            Type e = Element(t);
            if (e != null)
            {
                w.WriteStartArray();
                if (v != null) foreach (object x in (IEnumerable)v) EcrireValeur(w, e, x);
                w.WriteEndArray();
            }
            else if (t == typeof(string)) w.WriteStringValue((string)v ?? "");
            else if (t == typeof(bool)) w.WriteBooleanValue((bool)v);
            else if (t.IsEnum) w.WriteNumberValue(Convert.ToInt64(v));
            else if (t == typeof(float)) w.WriteRawValue(((float)v).ToString("R", CultureInfo.InvariantCulture));
            else if (t == typeof(double)) w.WriteRawValue(((double)v).ToString("R", CultureInfo.InvariantCulture));
            else if (Simple(t)) w.WriteRawValue(Convert.ToString(v, CultureInfo.InvariantCulture));
            else EcrireObjet(w, v ?? Activator.CreateInstance(t, true));
        }

        static object Lire(JsonElement j, Type t)
        {
            Type e = Element(t);
            if (e != null)
            {
                var liste = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(e));
                if (j.ValueKind == JsonValueKind.Array) foreach (JsonElement x in j.EnumerateArray()) liste.Add(Lire(x, e));
                if (!t.IsArray) return liste;
                Array tableau = Array.CreateInstance(e, liste.Count);
                liste.CopyTo(tableau, 0);
                return tableau;
            }
            if (t == typeof(string)) return j.ValueKind == JsonValueKind.String ? j.GetString() : j.ToString();
            if (t == typeof(bool)) return j.ValueKind == JsonValueKind.True;
            if (t.IsEnum) return Enum.ToObject(t, j.GetInt64());
            if (t == typeof(float) || t == typeof(double) || t == typeof(decimal))
                return Convert.ChangeType(j.GetDouble(), t, CultureInfo.InvariantCulture);
            if (Simple(t))
                return Convert.ChangeType(j.TryGetInt64(out long l) ? l : Math.Round(j.GetDouble()), t, CultureInfo.InvariantCulture);
            return Remplir(j, Activator.CreateInstance(t, true));
        }

        static object Remplir(JsonElement j, object obj)
        {
            if (j.ValueKind != JsonValueKind.Object) return obj;
            foreach (FieldInfo f in Champs(obj.GetType()))
                if (j.TryGetProperty(f.Name, out JsonElement v) && v.ValueKind != JsonValueKind.Null)
                    f.SetValue(obj, Lire(v, f.FieldType));
            return obj;
        }
    }
}
