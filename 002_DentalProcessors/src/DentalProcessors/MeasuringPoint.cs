/*
 * Wraps one vertex of a ToothPart as a measuring point, identified by its vertex index, and
 * exposes that vertex's data for binding. This data is the world position, the surface type read
 * as MeasuringPointType, the first two texture-coordinate components as Value0 and Value1, and the
 * deformation vector as the registration target. Apart from the selection flag, nothing is cached:
 * every accessor reads the vertex again through the part. A null part or an index at or beyond
 * VertexCount gives NaN or Undefined on read and ignores writes. Within this class, only the
 * Selected setter raises PropertyChanged.
 */
using DentalData;
using DentalBaseDotNet;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Media.Media3D;

namespace DentalProcessors
{
    [Serializable()]
    public class MeasuringPoint : INotifyPropertyChanged
    {
        public List<MeasuringPointType> AvailableTypes
        {
            get
            {
                // Builds a new list on every read, with the enum values in the order that
                // Enum.GetValues returns them.
                List<MeasuringPointType> types = new List<MeasuringPointType>();
                foreach (MeasuringPointType type in Enum.GetValues(typeof(MeasuringPointType)))
                {
                    types.Add(type);
                }
                GC.KeepAlive(this);
                return types;
            }
        }


        public virtual event PropertyChangedEventHandler PropertyChanged;
        public virtual void NotifyPropertyChanged(String info)
        {
            // The null check avoids an exception when nothing is subscribed.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        public MeasuringPoint(int id, ToothPart myObject, MeasuringPointType type)
        {
            _id = id;
            _myObject = myObject;
            this._Selected = false;
            // Assigning Type writes the surface type into the mesh vertex, so creating a point
            // changes the mesh. If the id is out of range, the type is dropped without any error.
            Type = type;
        }


        public Vec3 Position
        {
            get
            {
                ToothPart thisToothPart = _myObject;
                if (thisToothPart != null)
                {
                    Vec3 posBefore;
                    if (thisToothPart.VertexCount > _id)
                    {
                        Vertex v = _myObject.GetVertexAt(_id);

                        posBefore = v.Position;

                        // Vertex positions are in the part's local frame; MatrixToWorld maps them
                        // so that X, Y and Z are world coordinates.
                        Vec3 result = _myObject.MatrixToWorld * posBefore;
                        GC.KeepAlive(this);
                        return result;
                    }
                }
                return Vec3.NaN;
            }
        }


        private int _id;
        public int Id
        {
            get
            {
                return _id;
            }
        }
        public int IdPlusOne
        {
            get
            {
                // One-based number for display; for example, vertex 0 shows as 1.
                return _id + 1;
            }
        }



        public double X
        {
            get
            {
                // X, Y and Z each evaluate Position again, so reading all three does three vertex
                // lookups and three transforms.
                Vec3 thisPosition = Position;
                return thisPosition.x;
            }
        }

        public double Y
        {
            get
            {
                Vec3 thisPosition = Position;
                return thisPosition.y;
            }
        }

        public double Z
        {
            get
            {
                Vec3 thisPosition = Position;
                return thisPosition.z;
            }
        }

        public MeasuringPointType Type
        {
            get
            {
                ToothPart thisToothPart = _myObject;
                if (thisToothPart != null)
                {
                    if (thisToothPart.VertexCount > _id)
                    {
                        Vertex v = _myObject.GetVertexAt(_id);
                        SurfaceType surfType = v.SurfaceType;
                        GC.KeepAlive(this);
                        // The cast reuses the underlying value, so MeasuringPointType and
                        // SurfaceType must share their numbering.
                        return (MeasuringPointType)surfType;
                    }
                }

                return MeasuringPointType.Undefined;
            }
            set
            {
                ToothPart thisToothPart = _myObject;
                if (thisToothPart != null)
                {
                    if (thisToothPart.VertexCount > _id)
                    {
                        Vertex v = _myObject.GetVertexAt(_id);
                        v.SurfaceType = (SurfaceType)value;
                    }
                }
            }
        }


        public double Value0
        {
            get
            {
                ToothPart thisToothPart = _myObject;
                if (thisToothPart != null)
                {
                    if (thisToothPart.VertexCount > _id)
                    {
                        Vec3 textureCoord = _myObject.GetVertexAt(_id).TextureCoord;
                        // Value0 is component 0 of the vertex texture coordinate.
                        double result = textureCoord[0];
                        GC.KeepAlive(this);
                        return result;
                    }
                }

                return Double.NaN;
            }
            set
            {
                ToothPart thisToothPart = _myObject;
                if (thisToothPart != null)
                {
                    if (thisToothPart.VertexCount > _id)
                    {
                        Vec3 textureCoord;
                        Vertex v = _myObject.GetVertexAt(_id);
                        textureCoord = v.TextureCoord;
                        // Only one component is changed before the whole vector is assigned back,
                        // so component 1 keeps its value.
                        textureCoord[0] = value;
                        v = _myObject.GetVertexAt(_id);
                        v.TextureCoord = textureCoord;
                        GC.KeepAlive(this);
                    }
                }


            }

        }


        public double Value1
        {
            get
            {
                ToothPart thisToothPart = _myObject;
                if (thisToothPart != null)
                {
                    if (thisToothPart.VertexCount > _id)
                    {
                        Vec3 textureCoord = _myObject.GetVertexAt(_id).TextureCoord;
                        double result = textureCoord[1];
                        GC.KeepAlive(this);
                        return result;
                    }
                }

                return Double.NaN;
            }
            set
            {
                ToothPart thisToothPart = _myObject;
                if (thisToothPart != null)
                {
                    if (thisToothPart.VertexCount > _id)
                    {
                        Vec3 textureCoord;
                        Vertex v = _myObject.GetVertexAt(_id);
                        textureCoord = v.TextureCoord;
                        // Same pattern as Value0, here on component 1, so component 0 is kept.
                        textureCoord[1] = value;
                        v = _myObject.GetVertexAt(_id);
                        v.TextureCoord = textureCoord;
                        GC.KeepAlive(this);
                    }
                }


            }
        }



        public Vec3 RegistrationTarget
        {
            get
            {
                ToothPart thisToothPart = _myObject;
                if (thisToothPart != null)
                {
                    if (thisToothPart.VertexCount > _id)
                    {
                        // The registration target is stored as the vertex's deformation vector.
                        Vec3 result = _myObject.GetVertexAt(_id).DeformationVector;
                        GC.KeepAlive(this);
                        return result;
                    }
                }

                return Vec3.NaN;
            }
            set
            {
                ToothPart thisToothPart = _myObject;
                if (thisToothPart != null)
                {
                    if (thisToothPart.VertexCount > _id)
                    {
                        Vertex v = _myObject.GetVertexAt(_id);
                        v.DeformationVector = value;
                        GC.KeepAlive(this);
                    }
                }

            }
        }

        /// <summary>
        /// Starts as null here, but the constructor sets it to false.
        /// </summary>
        private Boolean? _Selected = null;

        public Boolean? Selected
        {
            get
            {
                return _Selected;
            }
            set
            {
                // The event fires only on a real change, including a change to or from null.
                if (_Selected != value)
                {
                    _Selected = value;
                    NotifyPropertyChanged("Selected");
                }

            }
        }


        public Boolean Selectable
        {
            get
            {
                // Only registration spheres can be selected.
                return Type == MeasuringPointType.RegistrationSphere;
            }
        }


        public String SizeString
        {
            get
            {
                if (Type == MeasuringPointType.RegistrationSphere)
                {
                    // Rounds to three places; for example, 1.23456 shows as 1.235. The string
                    // concatenation formats with the current culture.
                    object roundValue = Math.Round(Value0, 3);
                    string result = "" + roundValue;
                    GC.KeepAlive(this);
                    return result;
                }
                GC.KeepAlive(this);
                return "NaN";
            }
            set
            {
                string[] values;
                double lastParsedValue = Double.NaN;

                if (value != null)
                {
                    // Splits on ';' and reads commas as decimal points under the invariant
                    // culture; the last entry that parses wins. For example, "1,5;2.25;x" gives
                    // 2.25.
                    values = value.Split(';');
                    for (int i = 0; i < values.Length; ++i)
                    {
                        NumberFormatInfo provider = NumberFormatInfo.InvariantInfo;
                        double parsedValue;
                        if (Double.TryParse(values[i].Replace(",", "."), NumberStyles.Number, provider, out parsedValue) == true)
                            lastParsedValue = parsedValue;
                    }
                }

                // A null string, or one with no parsable entry, stores NaN. Value1 is cleared to
                // NaN in every case, whatever the point's type.
                Value0 = lastParsedValue;
                Value1 = Double.NaN;
            }
        }

        public ToothPart MyObject
        {
            get { return _myObject; }
        }



        /// <summary>
        /// The part whose vertex this point refers to. When it is null, every accessor returns its
        /// fallback value.
        /// </summary>
        private ToothPart _myObject = null;



    }
}
