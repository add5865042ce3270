using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;
using WelbeRex.Core.Infrastructure.DocumentDB.Repositories;
using WelbeRex.Core.Infrastructure.Domain.V2.Cryptos;
using Xunit;
using static DocumentDB.Tests.StandIn;

namespace DocumentDB.Tests
{
    public class BaseRepositoryV2Tests
    {
        private readonly CryptosRepository _repository = new CryptosRepository(NewContext());

        private static List<Crypto> Tokens(int count)
        {
            return Enumerable.Range(0, count).Select(i => Token(i.ToString(), owner: i % 2 == 0 ? "0xeven" : "0xodd")).ToList();
        }

        [Fact]
        public async Task Add_Find_AndFirstOrDefault()
        {
            var one = Token("1");
            var two = Token("2");
            var three = Token("3");
            var four = Token("4");
            _repository.Add(one);
            _repository.Add(new[] { two, three });
            await _repository.AddAsync(four);

            Assert.Equal("2", _repository.Find(two.Id).TokenId);
            Assert.Null(_repository.Find(ObjectId.GenerateNewId().ToString()));
            Assert.Equal(four.Id, (await _repository.FirstOrDefaultAsync(crypto => crypto.TokenId == "4")).Id);
            Assert.Equal(three.Id, (await _repository.GetFirstOrDefaultAsync(Builders<Crypto>.Filter.Eq(crypto => crypto.TokenId, "3"))).Id);
            Assert.Equal("1", _repository.Find(one.Id).TokenId);
        }

        [Fact]
        public async Task Update_ReplacesById_AndUpsertInsertsThenReplaces()
        {
            var one = Token("1");
            var two = Token("2");
            _repository.Add(new[] { one, two });
            one.Owner = "0xnew1";
            two.Owner = "0xnew2";
            var unknown = Token("3");
            unknown.Id = ObjectId.GenerateNewId().ToString();

            Assert.True(_repository.Update(one));
            Assert.True(await _repository.UpdateAsync(two));
            Assert.False(_repository.Update(unknown));
            Assert.False(await _repository.UpdateAsync(unknown));
            Assert.Equal(new[] { "0xnew1", "0xnew2" }, _repository.GetAll().Select(crypto => crypto.Owner));

            await _repository.UpsertOneAsync(crypto => crypto.TokenId == "9", Token("9", owner: "0xfirst"));
            Assert.Equal("0xfirst", Assert.Single(await _repository.GetAllAsync(crypto => crypto.TokenId == "9")).Owner);
            await _repository.UpsertOneAsync(crypto => crypto.TokenId == "9", Token("9", owner: "0xsecond"));
            Assert.Equal("0xsecond", Assert.Single(await _repository.GetAllAsync(crypto => crypto.TokenId == "9")).Owner);
            Assert.Equal(3, await _repository.CountAsync());
        }

        [Fact]
        public async Task AddAsyncInBatches_Delete_DeleteManyInBatches_AndDeleteAll()
        {
            var tokens = Tokens(1205);
            await _repository.AddAsync(tokens);

            Assert.True(_repository.Delete(tokens[0].Id));
            Assert.False(_repository.Delete(tokens[0].Id));
            Assert.True(await _repository.DeleteAsync(tokens[1].Id));
            Assert.False(await _repository.DeleteAsync(tokens[1].Id));
            await _repository.DeleteManyAsync(tokens.Skip(2).Take(1100).Select(token => token.Id));
            Assert.Equal(TokenIds(tokens.Skip(1102)), TokenIds(await _repository.GetAllAsync()));
            await _repository.DeleteAllAsync(crypto => crypto.Owner == "0xeven");
            Assert.Equal(TokenIds(tokens.Skip(1102).Where(token => token.Owner == "0xodd")), TokenIds(await _repository.GetAllAsync()));
        }

        [Fact]
        public async Task GetAll_WithAndWithoutFilter_AndSortRaw()
        {
            _repository.Add(new[] { Token("2"), Token("1"), Token("3") });
            var all = FilterDefinition<Crypto>.Empty;

            Assert.Equal(new[] { "2", "1", "3" }, TokenIds(_repository.GetAll()));
            Assert.Equal(new[] { "3" }, TokenIds(_repository.GetAll(crypto => crypto.TokenId == "3")));
            Assert.Equal(new[] { "2", "1", "3" }, TokenIds(await _repository.GetAllAsync()));
            Assert.Equal(new[] { "2", "3" }, TokenIds(await _repository.GetAllAsync(crypto => crypto.TokenId == "2" || crypto.TokenId == "3")));
            Assert.Equal(new[] { "1" }, TokenIds(await _repository.GetAllAsync(Builders<Crypto>.Filter.Eq(crypto => crypto.TokenId, "1"))));
            Assert.Equal(new[] { "1", "2", "3" }, TokenIds(await _repository.GetAllAndSortRaw(all, "TokenId", "asc").ToListAsync()));
            Assert.Equal(new[] { "3", "2", "1" }, TokenIds(await _repository.GetAllAndSortRaw(all, "TokenId", "ASC").ToListAsync()));
            Assert.Equal(new[] { "2", "1", "3" }, TokenIds(await _repository.GetAllAndSortRaw(all, null, "asc").ToListAsync()));
        }

        [Fact]
        public async Task AnyAndCount()
        {
            Assert.False(await _repository.AnyAsync());
            _repository.Add(new[] { Token("1"), Token("2") });

            Assert.True(await _repository.AnyAsync());
            Assert.True(await _repository.AnyAsync(crypto => crypto.TokenId == "2"));
            Assert.False(await _repository.AnyAsync(crypto => crypto.TokenId == "3"));
            Assert.Equal(2, await _repository.CountAsync());
        }

        [Fact]
        public async Task WriteAsync_InsertsReplacesAndDeletes()
        {
            var tokens = Tokens(3);
            await _repository.AddAsync(tokens);

            await _repository.WriteAsync(new List<WriteModel<Crypto>>
            {
                new InsertOneModel<Crypto>(Token("new")),
                new ReplaceOneModel<Crypto>(Builders<Crypto>.Filter.Eq(crypto => crypto.Id, tokens[0].Id), Token("replaced")),
                new DeleteOneModel<Crypto>(Builders<Crypto>.Filter.Eq(crypto => crypto.Id, tokens[1].Id))
            }, true);

            Assert.Equal(new[] { "replaced", "2", "new" }, TokenIds(await _repository.GetAllAsync()));
            Assert.Equal("replaced", _repository.Find(tokens[0].Id).TokenId);
        }

        [Fact]
        public async Task AddAsync_DuplicateIds_UnorderedStoresTheRestAndJoinsFailures_OrderedThrows()
        {
            var tokens = Tokens(2100);
            tokens[4].Id = tokens[5].Id = ObjectId.GenerateNewId().ToString();
            tokens[2050].Id = tokens[2051].Id = ObjectId.GenerateNewId().ToString();

            var error = await Assert.ThrowsAsync<Exception>(() => _repository.AddAsync(tokens, false));
            Assert.Equal(2, Regex.Matches(error.Message, "E11000").Count);
            Assert.Equal(2098, await _repository.CountAsync());

            var duplicate = Token("again");
            duplicate.Id = tokens[4].Id;
            await Assert.ThrowsAnyAsync<MongoBulkWriteException>(() => _repository.AddAsync(new[] { duplicate }));
        }
    }
}
