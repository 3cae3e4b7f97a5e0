/*
 * Adds query properties to DbCentre for addresses and reference data, document templates and PDF
 * results, stored files, and workflow definitions and runs. Each read calls Query<T>() again.
 */
using TorroZo.Common.Directory;
using TorroZo.Common.Documents;
using TorroZo.Common.Old.Storage;
using TorroZo.Common.Storage;
using TorroZo.Common.Workflows;

namespace TorroZo.Restme.MongoDb.DB;

/// <summary>Directory, Documents, Storage and Workflows.</summary>
public partial class DbCentre
{
    public IMongoQuery<Address> Addresses => Query<Address>();
    public IMongoQuery<Country> Countries => Query<Country>();
    public IMongoQuery<Currency> Currencies => Query<Currency>();
    public IMongoQuery<Language> Languages => Query<Language>();
    public IMongoQuery<DocumentTemplate> DocumentTemplates => Query<DocumentTemplate>();
    public IMongoQuery<PdfGenerationResult> PdfGenerationResults => Query<PdfGenerationResult>();
    public IMongoQuery<FileItem> FileItems => Query<FileItem>();
    /// <summary>
    /// Read this to turn an old long file id into the id that FileItems is queried by.
    /// </summary>
    public IMongoQuery<LegacyFileItem> LegacyFileItems => Query<LegacyFileItem>();
    /// <summary>
    /// ProductMedia's namespace is not imported. The partly qualified name Common.Products resolves
    /// through the enclosing TorroZo namespace to TorroZo.Common.Products, the old catalogue's
    /// long-id media.
    /// </summary>
    public IMongoQuery<Common.Products.ProductMedia> ProductMedia => Query<Common.Products.ProductMedia>();
    public IMongoQuery<WorkflowDefinition> WorkflowDefinitions => Query<WorkflowDefinition>();
    public IMongoQuery<WorkflowInstance> WorkflowInstances => Query<WorkflowInstance>();
}
