/*
 * Turns a JSON object into the matching Geometry subclass by reading its integer Type and picking
 * a constructor. Name, Size, BBoxProgram and ISecProgram are read first and passed to that
 * constructor, so the returned object carries the size and program names from the JSON. A missing
 * Type or property raises FormatException, and an unknown type raises NotSupportedException.
 */
using Newtonsoft.Json.Linq;
using System;

namespace DralaRia.SharpOptiX
{
    public class GeometryConverter : JsonCreationConverter<Geometry>
    {
        protected override Geometry Create(Type objectType, JObject jObject)
        {
            // read the geometry type from JSON
            JToken typeToken = jObject["Type"];

            if(typeToken != null)
            {
                // read the geometry properties from JSON
                JToken nameToken = jObject["Name"],
                    sizeToken = jObject["Size"],
                    bboxProgToken = jObject["BBoxProgram"],
                    isecProgToken = jObject["ISecProgram"];

                // All four keys must be present, even for types that ignore BBoxProgram; only an
                // absent key triggers this, since a key holding JSON null yields a token rather
                // than null.
                if (nameToken == null || sizeToken == null || bboxProgToken == null || isecProgToken == null)
                    throw new FormatException("Missing geometry properties.");

                // extract the actual geometry properties
                string name = nameToken.Value<string>();
                long size = sizeToken.Value<long>();
                string bboxProg = bboxProgToken.Value<string>();
                string isecProg = isecProgToken.Value<string>();

                // create geometry of the given type using it's name and size
                GeometryType gtype = (GeometryType)typeToken.Value<int>();
                // Type holds the integer value of GeometryType, so for example the value of
                // GeometryType.Mesh yields a Mesh, and any integer without a case falls to
                // default.
                switch (gtype)
                {
                    case GeometryType.ParticleSet:
                        return new ParticleSet(name, size, bboxProg, isecProg);
                    case GeometryType.ParticleNetConstL:
                        return new ParticleNetConstL(name, size, bboxProg, isecProg);
                    // ParticleNetVarL constructors set Type to ParticleSetVarL, so this case lets
                    // its serialized Type map back to the same class.
                    case GeometryType.ParticleSetVarL:
                        return new ParticleNetVarL(name, size, bboxProg, isecProg);
                    case GeometryType.ParticleSetTextured:
                        return new ParticleSetTextured(name, size, bboxProg, isecProg);
                    case GeometryType.BezierCurves:
                        return new BezierCurves(name, size, bboxProg, isecProg);
                    case GeometryType.BezierChain:
                        return new BezierChain(name, size, bboxProg, isecProg);
                    case GeometryType.Parallelograms:
                        return new Parallelograms(name, size, bboxProg, isecProg);
                    case GeometryType.Parallelepipeds:
                        return new Parallelepipeds(name, size, bboxProg, isecProg);
                    // Tetrahedrons and Mesh take no bounding box program, so the bboxProg value
                    // read above is dropped here.
                    case GeometryType.Tetrahedrons:
                        return new Tetrahedrons(name, size, isecProg);
                    case GeometryType.Mesh:
                        return new Mesh(name, size, isecProg);
                    default:
                        throw new NotSupportedException("Geometry type not supported.");
                }
            }
            else
                throw new FormatException("Geometry type not specified.");
        }
    }
}
