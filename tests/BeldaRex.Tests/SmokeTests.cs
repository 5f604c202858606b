namespace BeldaRex.Tests;

public class SmokeTests(DatabaseFixture fixture) : IClassFixture<DatabaseFixture>
{
    [Fact]
    public void Schema()
    {
        using var db = fixture.CreateContext();
        Assert.Equal(7, db.Set<DraleTecModel.BookingSection.BookingStatus>().Count());
    }
}
