// Stands in for Grasshopper.Kernel.Types: IGH_Goo, GH_Goo<T> with casting, and the primitive goo (number, integer, boolean, text, vector, point).
using System;
using System.Globalization;
using GH_IO.Serialization;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    public interface IGH_Goo : GH_ISerializable
    {
        bool IsValid { get; }
        string TypeName { get; }
        string TypeDescription { get; }
        IGH_Goo Duplicate();
        bool CastFrom(object source);
        bool CastTo<Q>(ref Q target);
        object ScriptVariable();
    }

    public abstract class GH_Goo<T> : IGH_Goo
    {
        protected T m_value;

        protected GH_Goo() { }

        public virtual T Value { get => m_value; set => m_value = value; }
        public abstract bool IsValid { get; }
        public abstract string TypeName { get; }
        public abstract string TypeDescription { get; }
        public abstract IGH_Goo Duplicate();
        public abstract override string ToString();

        public virtual bool CastFrom(object source) => false;

        public virtual bool CastTo<Q>(ref Q target)
        {
            if (!typeof(Q).IsAssignableFrom(typeof(T))) return false;
            target = (Q)(object)Value;
            return true;
        }

        public virtual object ScriptVariable() => Value;
        public virtual bool Write(GH_IWriter writer) => true;
        public virtual bool Read(GH_IReader reader) => true;
    }

    /// <summary>Makes a goo of the given type from any value: the value itself, or a new goo cast from it (or from the value inside it).</summary>
    public static class GH_Convert
    {
        public static IGH_Goo ToGoo(Type gooType, object data)
        {
            if (data is null || gooType.IsInstanceOfType(data)) return (IGH_Goo)data;
            if (gooType.IsAbstract || gooType.IsInterface) return null;
            var goo = (IGH_Goo)Activator.CreateInstance(gooType);
            return goo.CastFrom(data) || data is IGH_Goo inner && goo.CastFrom(inner.ScriptVariable()) ? goo : null;
        }
    }

    /// <summary>Goo of a plain value; numbers, booleans and text convert into one another.</summary>
    public abstract class GH_Primitive<T> : GH_Goo<T>
    {
        protected GH_Primitive() { }
        protected GH_Primitive(T value) => m_value = value;

        /// <summary>
        /// For the struct values held here (double, int, bool, Vector3d, Point3d), the null check
        /// is always false, so these goo always report themselves as valid, even for an unset point
        /// or vector. Grasshopper's GH_Point and GH_Vector instead report an invalid Rhino value as
        /// invalid.
        /// </summary>
        public override bool IsValid => m_value is not null;
        public override string TypeName => GetType().Name.Substring(3);
        public override string TypeDescription => $"A {TypeName} value";
        public override IGH_Goo Duplicate() => (IGH_Goo)MemberwiseClone();
        public override string ToString() => Convert.ToString(m_value, CultureInfo.InvariantCulture);

        public override bool CastFrom(object source)
        {
            if (source is T value) { m_value = value; return true; }
            return TryChange(source, out m_value);
        }

        public override bool CastTo<Q>(ref Q target) => base.CastTo(ref target) || TryChange(m_value, out target);

        private static bool TryChange<R>(object value, out R result)
        {
            result = default;
            if (value is not IConvertible || !typeof(IConvertible).IsAssignableFrom(typeof(R))) return false;
            try { result = (R)Convert.ChangeType(value, typeof(R), CultureInfo.InvariantCulture); return true; }
            catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException) { return false; }
        }
    }

    public class GH_Number : GH_Primitive<double>
    {
        public GH_Number() { }
        public GH_Number(double value) : base(value) { }
        public override bool Write(GH_IWriter writer) { writer.SetDouble("number", m_value); return true; }
        public override bool Read(GH_IReader reader) { m_value = reader.GetDouble("number"); return true; }
    }

    public class GH_Integer : GH_Primitive<int>
    {
        public GH_Integer() { }
        public GH_Integer(int value) : base(value) { }
        public override bool Write(GH_IWriter writer) { writer.SetInt32("number", m_value); return true; }
        public override bool Read(GH_IReader reader) { m_value = reader.GetInt32("number"); return true; }
    }

    public class GH_Boolean : GH_Primitive<bool>
    {
        public GH_Boolean() { }
        public GH_Boolean(bool value) : base(value) { }
        public override bool Write(GH_IWriter writer) { writer.SetBoolean("boolean", m_value); return true; }
        public override bool Read(GH_IReader reader) { m_value = reader.GetBoolean("boolean"); return true; }
    }

    public class GH_String : GH_Primitive<string>
    {
        public GH_String() { }
        public GH_String(string value) : base(value) { }
        public override bool Write(GH_IWriter writer) { writer.SetString("string", m_value); return true; }
        public override bool Read(GH_IReader reader) { m_value = reader.GetString("string"); return true; }
    }

    public class GH_Vector : GH_Primitive<Vector3d>
    {
        public GH_Vector() { }
        public GH_Vector(Vector3d value) : base(value) { }
        public override bool Write(GH_IWriter writer) { writer.SetDoubleArray("vector", new[] { m_value.X, m_value.Y, m_value.Z }); return true; }
        public override bool Read(GH_IReader reader) { var v = reader.GetDoubleArray("vector"); m_value = new Vector3d(v[0], v[1], v[2]); return true; }
    }

    /// <summary>
    /// In Grasshopper, GH_Point is geometric goo that can be transformed, previewed and baked. Here
    /// it is only a primitive holding a Point3d, with none of those abilities.
    /// </summary>
    public class GH_Point : GH_Primitive<Point3d>
    {
        public GH_Point() { }
        public GH_Point(Point3d value) : base(value) { }
        public override bool Write(GH_IWriter writer) { writer.SetDoubleArray("point", new[] { m_value.X, m_value.Y, m_value.Z }); return true; }
        public override bool Read(GH_IReader reader) { var v = reader.GetDoubleArray("point"); m_value = new Point3d(v[0], v[1], v[2]); return true; }
    }
}
