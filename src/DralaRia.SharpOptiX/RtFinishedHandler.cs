/*
 * Handler signature that carries RTResultEventArgs, used by the launch, accumulation and
 * completion events of IOptix7Output.
 */
namespace DralaRia.SharpOptiX
{
    public delegate void RtFinishedHandler(object sender, RTResultEventArgs e);
}
