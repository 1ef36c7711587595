namespace DralaRia.SharpOptiX
{
    /// <summary>
    /// Describes a whole item; IDescribablePrimitives describes one element by index.
    /// </summary>
    public interface IDescribable 
    {
        string Description();    
    }
    // designed to provied complete desctiption text for a given item index (useful within a point set)
    public interface IDescribablePrimitives 
    {
        string Description(long index);    
    }
}
