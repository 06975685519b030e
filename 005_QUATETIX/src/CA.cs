/*
 * Adapts a PDF signing control, hosted on an FrmQUATETIX form, to the DORTELORInterface plugin
 * contract, so a host can show its panel, open a .pdf, count signatures and save. Init creates the
 * form and sets up the control, so it must run before Panel, LoadDoc, GetSealCount or Save. Each
 * of those reads frm and throws NullReferenceException while it is still null. Id, Name,
 * Extension, Version and Icon work without Init.
 */
using DORTELOR;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using QUATETIX;

namespace QUATETIX
{
    public class CA : DORTELORInterface
    {
        /// <summary>
        /// Null until Init runs, and each Init call replaces it with a new form, so a document
        /// opened on the old instance is not carried over.
        /// </summary>
        private FrmQUATETIX frm;
        public string Id { get { return "QUATETIX"; } }
        public string Name { get { return "翔晟CA签章"; } }
        public string Extension { get { return ".pdf"; } }
        /// <summary>
        /// Each get reads the embedded resource again and returns a new Bitmap that the caller owns
        /// and should dispose.
        /// </summary>
        public Image Icon
        {
            get
            {
                Image image = null;
                // The resource name is built from this class's namespace, so the bitmap must be
                // embedded as an item named ca.bmp under the default namespace QUATETIX; a rename
                // of either makes the stream null.
                Type classType = MethodBase.GetCurrentMethod().DeclaringType;
                // The image is copied, so the one returned does not need the stream closed below.
                using (System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(string.Format("{0}.{1}", classType.Namespace, "ca.bmp")))
                using (Image source = Image.FromStream(stream))
                {
                    image = new Bitmap(source);
                }
                return image;
            }
        }
        public string Version
        {
            get { return "20201204"; }
        }
        public void Init()
        {
            // The form must exist first, because the license and mode calls below go through its
            // quatetix member.
            frm = new FrmQUATETIX();
            frm.quatetix.FX_SignPDF_AddAboutLicense("LICENSE_KEY_PLACEHOLDER");
            frm.quatetix.SetDocumentMode(7);
        }
        public Panel Panel
        {
            get
            {
                return frm.panel;
            }
        }
        public bool LoadDoc(string filePath)
        {
            // Passes an empty second argument to OpenFile and returns the control's result as the
            // load outcome.
            return frm.quatetix.OpenFile(filePath, "");
        }

        public int GetSealCount()
        {
            return frm.quatetix.GetCurrentSignatureCount();
        }

        public bool Save(string nFilePath)
        {
            frm.quatetix.SaveAs(nFilePath);
            return true;
        }
        public Dictionary<string, string> GetSignInfo(int i)
        {
            return new Dictionary<string, string>();
        }

        public string GetSignList()
        {
            return "";
        }
        /// <summary>
        /// Reports no LO support, and the LO_ members below return only empty values.
        /// </summary>
        public bool SupportLO
        {
            get { return false; }
        }
        public void LO_Init()
        {
        }
        public string LO_Sign(string data)
        {
            return "";
        }
        public string LO_GetCertData()
        {
            return "";
        }
        public Dictionary<string, string> LO_GetSignInfo()
        {
            return new Dictionary<string, string>();
        }
    }
}
