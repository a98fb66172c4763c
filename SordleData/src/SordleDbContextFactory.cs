using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Sordle.Data;

/// <summary>Design-time factory used by the EF Core CLI for migrations. Never used at runtime.</summary>
public sealed class SordleDbContextFactory : IDesignTimeDbContextFactory<SordleDbContext>
{
    /// <summary>
    /// args is ignored; the design-time database file name is fixed and relative to the working
    /// directory the EF tools run in.
    /// </summary>
    public SordleDbContext CreateDbContext(string[] args)
    {
        var options = new DbContextOptionsBuilder<SordleDbContext>()
            .UseSqlite("Data Source=sordle.design.db")
            .Options;
        return new SordleDbContext(options);
    }
}
