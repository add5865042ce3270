/*
 * Extends the base repository contract with Crypto queries. It lists tokens by contract name (with
 * limit, offset and an attributes string) or by contract address, and finds one token id across
 * several contract addresses or tokens within a date range. It also gives attribute dictionaries
 * for chosen addresses and attribute names. An owner's collection is read either from separate
 * lists or from a GetOwnerCollectionModel, and CountAsync takes that same model, as the example
 * program does for one page and its count.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WelbeRex.Core.Infrastructure.Domain.OwnerCollections;
using WelbeRex.Core.Infrastructure.Domain.V2.Cryptos;

namespace WelbeRex.Core.Infrastructure.BusinessLogic.Contracts.IRepositories.V2
{
    public interface ICryptosRepository : IBaseRepositoryV2<Crypto>
    {
        Task<List<Crypto>> GetAllByContractName(string name, int limit, int offset, string attributes);
        Task<List<Crypto>> GetAllByContractAddress(string address);
        Task<List<Crypto>> GetByContractAddressAndTokenId(IEnumerable<string> addresses, string tokenId);
        Task<List<Crypto>> GetAsync(List<string> contractAddresses, DateTime fromDate, DateTime toDate);
        Task<List<Dictionary<string, string>>> GetCryptoFilterAttributesAsync(List<string> addresses, List<string> attributes);
        Task<List<Dictionary<string, string>>> GetCryptoFilterAttributesAsync(List<string> addresses, List<string> ownerAddresses, List<string> attributes, IDictionary<string, string> queryAttributes);
        Task<List<Dictionary<string, string>>> GetCryptoFilterAttributesAsync(List<string> addresses, List<string> attributes, IDictionary<string, string> queryAttributes);
        Task<List<Crypto>> GetOwnerCollectionAsync(List<string> addresses, List<string> ownerAddresses, IDictionary<string, string> attributes);
        Task<List<Crypto>> GetOwnerCollectionAsync(GetOwnerCollectionModel getOwnerCollectionModel);
        Task<long> CountAsync(GetOwnerCollectionModel model);
    }
}
