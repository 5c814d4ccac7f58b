using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace AldaVex {
/// <summary>
/// Minimal JSON: objects become Dictionary&lt;string,object&gt;, arrays List&lt;object&gt;, integers long, other
/// numbers double. V reads any value as text ("" when absent), so numbers and bools can be parsed from it.
/// </summary>
public static class Json {
 public static Dictionary<string,object> Parse(string s){
  int i=0;Dictionary<string,object> d;try{d=Value(s,ref i) as Dictionary<string,object>;}catch(SystemException e)when(!(e is InvalidDataException)){throw new InvalidDataException("JSON incompleto.");}
  Skip(s,ref i);if(d==null||i!=s.Length)throw new InvalidDataException("JSON no válido.");return d;
 }
 public static string V(Dictionary<string,object> d,string k){object o;if(d==null||!d.TryGetValue(k,out o)||o==null)return "";return o as string??Text(o);}
 public static int I(Dictionary<string,object> d,string k){double n;return double.TryParse(V(d,k),NumberStyles.Float,CultureInfo.InvariantCulture,out n)?(int)n:0;}
 public static bool B(Dictionary<string,object> d,string k){return V(d,k)=="true";}
 static void Skip(string s,ref int i){while(i<s.Length&&char.IsWhiteSpace(s[i]))i++;}
 static object Value(string s,ref int i){
  Skip(s,ref i);if(i>=s.Length)throw new InvalidDataException("JSON incompleto.");char c=s[i];
  if(c=='{'){var d=new Dictionary<string,object>();i++;Skip(s,ref i);if(s[i]=='}'){i++;return d;}
   while(true){Skip(s,ref i);var k=Str(s,ref i);Skip(s,ref i);if(s[i++]!=':')throw new InvalidDataException("JSON no válido.");d[k]=Value(s,ref i);Skip(s,ref i);c=s[i++];if(c=='}')return d;if(c!=',')throw new InvalidDataException("JSON no válido.");}}
  if(c=='['){var l=new List<object>();i++;Skip(s,ref i);if(s[i]==']'){i++;return l;}
   while(true){l.Add(Value(s,ref i));Skip(s,ref i);c=s[i++];if(c==']')return l;if(c!=',')throw new InvalidDataException("JSON no válido.");}}
  if(c=='"')return Str(s,ref i);
  foreach(var w in new[]{"true","false","null"})if(string.CompareOrdinal(s,i,w,0,w.Length)==0){i+=w.Length;return w=="null"?null:(object)(w=="true");}
  int a=i;while(i<s.Length&&"+-0123456789.eE".IndexOf(s[i])>=0)i++;var t=s.Substring(a,i-a);long n;double x;
  if(long.TryParse(t,NumberStyles.AllowLeadingSign,CultureInfo.InvariantCulture,out n))return n;
  if(double.TryParse(t,NumberStyles.Float,CultureInfo.InvariantCulture,out x))return x;
  throw new InvalidDataException("JSON no válido.");
 }
 static string Str(string s,ref int i){
  if(s[i++]!='"')throw new InvalidDataException("JSON no válido.");var b=new StringBuilder();
  while(true){char c=s[i++];if(c=='"')return b.ToString();if(c!='\\'){b.Append(c);continue;}c=s[i++];
   switch(c){case 'n':b.Append('\n');break;case 'r':b.Append('\r');break;case 't':b.Append('\t');break;case 'b':b.Append('\b');break;case 'f':b.Append('\f');break;
    case 'u':b.Append((char)Convert.ToInt32(s.Substring(i,4),16));i+=4;break;default:b.Append(c);break;}}
 }
 public static string Text(object o){var b=new StringBuilder();Write(b,o);return b.ToString();}
 static void Write(StringBuilder b,object o){
  if(o==null){b.Append("null");return;}
  if(o is string s){b.Append('"');foreach(char c in s){if(c=='"'||c=='\\')b.Append('\\').Append(c);else if(c<' ')b.Append("\\u").Append(((int)c).ToString("x4"));else b.Append(c);}b.Append('"');return;}
  if(o is bool f){b.Append(f?"true":"false");return;}
  if(o is IFormattable n&&(o.GetType().IsPrimitive||o is decimal)){b.Append(n.ToString(o is double||o is float?"R":null,CultureInfo.InvariantCulture));return;}
  if(o is IDictionary d){b.Append('{');var first=true;foreach(DictionaryEntry e in d){if(!first)b.Append(',');first=false;Write(b,e.Key.ToString());b.Append(':');Write(b,e.Value);}b.Append('}');return;}
  if(o is IEnumerable l){b.Append('[');var first=true;foreach(var x in l){if(!first)b.Append(',');first=false;Write(b,x);}b.Append(']');return;}
  b.Append('{');var one=true;
  foreach(var m in o.GetType().GetMembers(BindingFlags.Public|BindingFlags.Instance)){object v;if(m is PropertyInfo p&&p.GetIndexParameters().Length==0)v=p.GetValue(o);else if(m is FieldInfo fi)v=fi.GetValue(o);else continue;if(!one)b.Append(',');one=false;Write(b,m.Name);b.Append(':');Write(b,v);}
  b.Append('}');
 }
}
/// <summary>
/// A board's answer: its HTTP status code and its body, parsed when it is JSON (else the text).
/// Dict gives that same parsed object, so changes made through it show in data.
/// </summary>
public sealed class ApiReply {
 public readonly int code;public readonly object data;
 public ApiReply(int code,string body){this.code=code;try{data=Json.Parse(body);}catch(InvalidDataException){data=body;}}
 public Dictionary<string,object> Dict(){return data as Dictionary<string,object>??new Dictionary<string,object>();}
}
}
