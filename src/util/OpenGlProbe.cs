/*
 * Reports whether two GraphicPack objects can be built on an off-screen test form and each have
 * Use called, the second built from the first one's context; any exception yields false.
 */
using System;
using System.Windows.Forms;
namespace SelsaLin.util
{
    //-----------------------------------------------------------------------
    public static class OpenGlProbe
    {
        //-----------------------------------------------------------------------
        public static bool Probe()
        {
            GraphicPack graphicPack = null ;
            GraphicPack graphicPackParasite = null;
            Form form = null;
            try
            {
                form = ControlFactory.CreateTestForm();
                graphicPack = new GraphicPack(form);
                graphicPack.Use();

                graphicPackParasite = new GraphicPack(form, graphicPack.GetContext());
                graphicPackParasite.Use();

                return true;
            }
            catch( Exception )
            {
                return false;
            }
            finally
            {
                // Runs on success and failure alike, releasing the pack built from the other's
                // context first, then its source, then the form.
                graphicPackParasite?.Release();
                graphicPack?.Release();
                form?.Dispose();
            }
        }
    }
}
