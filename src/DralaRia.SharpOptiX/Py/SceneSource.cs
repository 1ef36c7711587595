/*
 * Tells whether a scene comes from a JSON file or a JSON string; the enum is internal to the
 * assembly.
 */
namespace DralaRia.SharpOptiX.Py
{
    enum SceneSource
    {
        JsonFile,
        JsonString
    };
}
