/*
 * A Swagger document filter that generates a schema for T into the schema repository, so the type
 * appears among the OpenAPI components even when no endpoint references it.
 */
using Microsoft.OpenApi;
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Alessandria.Helpers
{
    class CustomModelDocumentFilter<T> : IDocumentFilter
    {
        public void Apply(OpenApiDocument openapiDoc, DocumentFilterContext context)
        {
            context.SchemaGenerator.GenerateSchema(typeof(T), context.SchemaRepository);
        }
    }
}
