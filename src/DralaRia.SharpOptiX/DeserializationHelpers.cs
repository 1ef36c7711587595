/*
 * Reads geometry JSON whose concrete class is decided by the data itself. ReadJson loads the whole
 * object into a JObject and asks the abstract Create for an empty instance of the right class. It
 * then fills that instance by running the serializer's Populate over a second reader on the same
 * JObject, which carries the first reader's settings. Geometry7Converter supplies Create: it reads
 * Type, Name, Size and Material, plus optional DisplacementTexture and ISecProgram, and passes
 * them to a constructor chosen by the integer Type. Writing is left to the serializer's default
 * handling.
 */
using System;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DralaRia.SharpOptiX
{
    /// <summary>
    /// Creation converter for <see cref="T"/> instances when their exact type is not known
    /// when the derived class is serialized.
    /// </summary>
    /// <typeparam name="T">A type derived from <see cref="T"/>.</typeparam>
    public abstract class JsonCreationConverter<T> : JsonConverter
    {
        /// <summary>
        /// Specifies concrete type of <see cref="T"/> and creates an instance for it.
        /// </summary>
        /// <param name="objectType"></param>
        /// <param name="jObject"></param>
        /// <returns></returns>
        protected abstract T Create(Type objectType, JObject jObject);

        /// <summary>
        /// JObject.CreateReader starts with default settings. Copying culture, date handling, float
        /// parsing, depth limit and multiple-content support makes Populate parse values the same
        /// way the outer reader would have, for example float versus decimal under
        /// FloatParseHandling.
        /// </summary>
        private static JsonReader CopyReader(JsonReader reader, JObject jObject)
        {
            JsonReader jObjectReader = jObject.CreateReader();
            jObjectReader.Culture = reader.Culture;
            jObjectReader.DateFormatString = reader.DateFormatString;
            jObjectReader.DateParseHandling = reader.DateParseHandling;
            jObjectReader.DateTimeZoneHandling = reader.DateTimeZoneHandling;
            jObjectReader.FloatParseHandling = reader.FloatParseHandling;
            jObjectReader.MaxDepth = reader.MaxDepth;
            jObjectReader.SupportMultipleContent = reader.SupportMultipleContent;
            return jObjectReader;
        }

        /// <summary>
        /// Matches T and every subclass of T, so the converter is used for any member declared as T
        /// or as a derived type.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return typeof(T).IsAssignableFrom(objectType);
        }

        /// <summary>
        /// Because this is false, Json.NET serializes these objects with its normal writer and
        /// never calls WriteJson.
        /// </summary>
        public override bool CanWrite
        {
            get { return false; }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotImplementedException();
        }

        public override object ReadJson(JsonReader reader,
                                        Type objectType,
                                        object existingValue,
                                        JsonSerializer serializer)
        {
            // A JSON null returns null before Create runs, so a null geometry does not raise the
            // FormatException that Create throws when Type is missing.
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            // load previously serialized derived type.
            var jObject = JObject.Load(reader);

            // Create derived type using a reader for the JSON information.
            var target = Create(objectType, jObject);
            // The JObject is read twice: once by Create for constructor arguments, and again here
            // by Populate. Populate assigns every matching writable property, so any JSON property
            // with a setter overrides the value the constructor set.
            using (JsonReader jObjectReader = CopyReader(reader, jObject))
            {
                serializer.Populate(jObjectReader, target);
            }

            return target;
        }
    }

    /// <summary>
    /// Decides the concrete geometry class from the integer "Type" property. It builds the object
    /// through the constructor that takes name, size and material, leaving the remaining properties
    /// to ReadJson's Populate step.
    /// </summary>
    public class Geometry7Converter : JsonCreationConverter<Geometry7>
    {
        protected override Geometry7 Create(Type objectType, JObject jObject)
        {
            // Type must be present; without it the else branch throws FormatException before any
            // other property is read.
            var gTypeToken = jObject.GetValue("Type");
            if (gTypeToken != null)
            {
                var nameToken = jObject.GetValue("Name");
                var sizeToken = jObject.GetValue("Size");
                var materialToken = jObject.GetValue("Material");
                var displacementToken = jObject.GetValue("DisplacementTexture");
                var isecProgramToken = jObject.GetValue("ISecProgram");

                // Name, Size and Material are required. DisplacementTexture and ISecProgram are
                // optional and become empty strings when absent.
                if (nameToken == null || sizeToken == null || materialToken == null)
                {
                    throw new FormatException("Missing geometry properties.");
                }

                var name = nameToken.Value<string>();
                var size = sizeToken.Value<long>();
                var material = materialToken.Value<string>();
                var displacement = displacementToken == null ? string.Empty : displacementToken.Value<string>();
                var isecProgram = isecProgramToken == null ? string.Empty : isecProgramToken.Value<string>();

                // The cast does not check the range. An integer with no matching member, such as
                // 99, or Unknown (-1), reaches the default branch and throws
                // NotSupportedException.
                GeometryType gType = (GeometryType)gTypeToken.Value<Int32>();
                switch (gType)
                {
                    case GeometryType.ParticleSet: return new ParticleSet7(name, size, material, displacement, isecProgram);
                    case GeometryType.ParticleNetConstL: return new ParticleNet7ConstL(name, size, material, displacement, isecProgram);
                    case GeometryType.ParticleSetVarL: return new ParticleNet7VarL(name, size, material, displacement, isecProgram);
                    case GeometryType.ParticleSetTextured: return new ParticleSet7Textured(name, size, material, displacement, isecProgram);
                    case GeometryType.ParticleSetConstSize: return new ParticleSetConstSize7(name, size, material, displacement, isecProgram);

                    case GeometryType.BezierCurves: return new BezierCurves7(name, size, material, displacement, isecProgram);
                    case GeometryType.BezierChain: return new BezierChain7(name, size, material, displacement, isecProgram);

                    // The spline kinds all build BSplines7 and pass a second integer instead of
                    // displacement and intersection program. Each Rocaps variant passes its plain
                    // variant's number plus 10: BSplineQuad 2 becomes 12, BSplineCube 3 becomes
                    // 13, CatmullRom 4 becomes 14, and OptixBezier 5 becomes 15.
                    case GeometryType.BSplineLin: return new BSplines7(name, 1, size, material);
                    case GeometryType.BSplineQuad: return new BSplines7(name, 2, size, material);
                    case GeometryType.BSplineQuadRocaps: return new BSplines7(name, 12, size, material);
                    case GeometryType.BSplineCube: return new BSplines7(name, 3, size, material);
                    case GeometryType.BSplineCubeRocaps: return new BSplines7(name, 13, size, material);
                    case GeometryType.CatmullRom: return new BSplines7(name, 4, size, material);
                    case GeometryType.CatmullRomRocaps: return new BSplines7(name, 14, size, material);
                    case GeometryType.OptixBezier: return new BSplines7(name, 5, size, material);
                    case GeometryType.OptixBezierRocaps: return new BSplines7(name, 15, size, material);
                    case GeometryType.Ribbon: return new BSplines7(name, 6, size, material);

                    case GeometryType.Parallelograms: return new Parallelograms7(name, size, material, displacement, isecProgram);
                    case GeometryType.ParallelogramsConstSize: return new ParallelogramsConstSize7(name, size, material, displacement, isecProgram);
                    case GeometryType.Parallelepipeds: return new Parallelepipeds7(name, size, material, displacement, isecProgram);
                    case GeometryType.ParallelepipedsConstSize: return new ParallelepipedsConstSize7(name, size, material, displacement, isecProgram);
                    // These three constructors take only name, size and material, so the
                    // displacement and intersection program read above are not passed to them.
                    case GeometryType.Tetrahedrons: return new Tetrahedrons7(name, size, material);
                    case GeometryType.Mesh: return new Mesh7(name, size, material);
                    case GeometryType.Graph: return new Graph7(name, size, material);

                    default: throw new NotSupportedException("Geometry type not supported.");
                }
            }
            else
            {
                throw new FormatException("Geometry type not specified.");
            }

        }

    }
}
