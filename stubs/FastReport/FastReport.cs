// Stand-in for the FastReport report renderer (not served by any registry), the members that
// retail.print.business.cs (BLPrint) calls. A plain stand-in: a report loads nothing, finds no
// band and no data source, and an export writes nothing to the stream.
using System;
using System.Data;
using System.IO;
using FastReport.Data;
using FastReport.Export;

namespace FastReport
{
    public partial class Report : IDisposable
    {
        public void Load(Stream stream) { }
        public void RegisterData(DataTable data, string name) { }
        public void Prepare() { }
        public void Export(ExportBase export, Stream stream) { }
        public object FindObject(string name) { return null; }
        public DataSourceBase GetDataSource(string alias) { return null; }
        public void Dispose() { }
    }

    public partial class DataBand
    {
        public DataSourceBase DataSource { get; set; }
    }
}

namespace FastReport.Data
{
    public partial class DataSourceBase
    {
        public bool Enabled { get; set; }
    }
}

namespace FastReport.Export
{
    public partial class ExportBase
    {
    }
}

namespace FastReport.Export.Image
{
    public enum ImageExportFormat { Jpeg }

    public partial class ImageExport : FastReport.Export.ExportBase
    {
        public ImageExportFormat ImageFormat { get; set; }
        public int Resolution { get; set; }
        public int JpegQuality { get; set; }
        public bool MultiFrameTiff { get; set; }
        public bool SeparateFiles { get; set; }
    }
}
