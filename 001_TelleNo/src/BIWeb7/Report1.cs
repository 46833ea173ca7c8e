/*
 * Defines a DevExpress report that has only a top margin, a bottom margin and an empty detail
 * band, with Arial 9.75 as its default font. The constructor creates those bands through the
 * designer initialization method.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using DevExpress.Drawing;

namespace BIWeb7
{
    public class Report1 : DevExpress.XtraReports.UI.XtraReport
    {
        private System.ComponentModel.IContainer components;
        private DevExpress.XtraReports.UI.TopMarginBand topMarginBand1;
        private DevExpress.XtraReports.UI.BottomMarginBand bottomMarginBand1;
        private DevExpress.XtraReports.UI.DetailBand detailBand1;

        public Report1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Disposes the component container only on explicit disposal and only if it exists, then
        /// lets the base report release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.topMarginBand1 = new DevExpress.XtraReports.UI.TopMarginBand();
            this.bottomMarginBand1 = new DevExpress.XtraReports.UI.BottomMarginBand();
            this.detailBand1 = new DevExpress.XtraReports.UI.DetailBand();
            ((System.ComponentModel.ISupportInitialize)(this)).BeginInit();
            // topMarginBand1
            this.topMarginBand1.Name = "topMarginBand1";
            // bottomMarginBand1
            this.bottomMarginBand1.Name = "bottomMarginBand1";
            // detailBand1
            this.detailBand1.Name = "detailBand1";
            // Report1
            this.Bands.AddRange(new DevExpress.XtraReports.UI.Band[] {
            this.topMarginBand1,
            this.bottomMarginBand1,
            this.detailBand1});
            this.Font = new DevExpress.Drawing.DXFont("Arial", 9.75F);
            ((System.ComponentModel.ISupportInitialize)(this)).EndInit();
        }

        #endregion

    }
}
