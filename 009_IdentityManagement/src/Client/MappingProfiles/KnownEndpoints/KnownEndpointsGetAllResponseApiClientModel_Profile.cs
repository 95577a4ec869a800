/*
 * AutoMapper profile that maps the generated service response type to the client model, explicitly
 * copying Endpoints from the source's Endpoints. It supplies the map that the API client's Map
 * call needs for this response.
 */
using AutoMapper;
using IdentityManagement.Client.Models.KnownEndpoints;

namespace IdentityManagement.Client.MappingProfiles.KnownEndpoints
{
    internal class KnownEndpointsGetAllResponseApiClientModel_Profile : Profile
    {
        public KnownEndpointsGetAllResponseApiClientModel_Profile()
        {
            CreateMap<IdentityManagement.Service.NSwag.KnownEndpointsGetAllResponseApiModel, KnownEndpointsGetAllResponseApiClientModel>()
                .ForMember(dest => dest.Endpoints, opts => opts
                    .MapFrom(src => src.Endpoints));
        }
    }
}
