using System;
using MyFacebook.Data.Parser;
using Xunit;

public class ParserTests
{
    [Fact]
    public void ParsesAlbumUserCreatedItemAndDictionary()
    {
        MyFacebookAlbum album = MyFacebookDataParser.ParseAsMyFacebookAlbum(
            "{\"id\":\"7\",\"name\":\"Trip\",\"privacy\":\"friends\",\"count\":12,\"can_upload\":true,\"created_time\":\"2012-05-01T10:20:30+0000\"}");
        Assert.Equal(12, album.count);
        Assert.True(album.can_upload);
        Assert.Equal(new DateTime(2012, 5, 1, 10, 20, 30, DateTimeKind.Utc), album.created_time.ToUniversalTime());
        Assert.Equal("fr_FR", MyFacebookDataParser.ParseAsMyFacebookUser("{\"id\":\"1\",\"name\":\"A\",\"locale\":\"fr_FR\"}").locale);
        Assert.Equal("99", MyFacebookDataParser.ParseAsMyFacebookCreatedItem("{\"id\":\"99\"}").id);
        Assert.Equal("b", MyFacebookDataParser.ParseAsDictionary("{\"a\":\"b\"}")["a"]);
        Assert.Null(MyFacebookDataParser.ParseAsDictionary(""));
    }

    [Fact]
    public void ListsGiveNullForEmptyOrMissingData()
    {
        var albums = MyFacebookDataParser.ParseAsMyFacebookAlbumsList("{\"data\":[{\"id\":\"1\"},{\"id\":\"2\"}]}");
        Assert.Equal(new[] { "1", "2" }, albums.ConvertAll(a => a.id));
        Assert.Null(MyFacebookDataParser.ParseAsMyFacebookAlbumsList("{\"data\":[]}"));
        Assert.Null(MyFacebookDataParser.ParseAsMyFacebookAlbumsList("{}"));
        var permissions = MyFacebookDataParser.ParseAsMyFacebookPermissionList("{\"data\":[{\"permission\":\"email\",\"status\":\"granted\"}]}");
        Assert.Equal("granted", permissions[0].status);
        Assert.Null(MyFacebookDataParser.ParseAsMyFacebookPermissionList("{\"data\":[]}"));
    }

    [Fact]
    public void ErrorInfoIsNullWithoutErrorObject()
    {
        var info = MyFacebookDataParser.ParseAsMyFacebookErrorInfo("{\"error\":{\"type\":\"OAuthException\",\"message\":\"bad\",\"code\":190,\"error_subcode\":463}}");
        Assert.Equal(190, info.code);
        Assert.Equal(463, info.error_subcode);
        Assert.Null(MyFacebookDataParser.ParseAsMyFacebookErrorInfo("{\"id\":\"1\"}"));
    }

    [Fact]
    public void AlbumsEqualOnIdNameAndPrivacyOnly()
    {
        var a = new MyFacebookAlbum { id = "1", name = "n", privacy = "p", count = 1 };
        Assert.True(a.Equals(new MyFacebookAlbum { id = "1", name = "n", privacy = "p", count = 5 }));
        Assert.False(a.Equals(new MyFacebookAlbum { id = "1", name = "n", privacy = "q" }));
    }
}
