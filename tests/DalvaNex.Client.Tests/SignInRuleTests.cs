/*
 * Checks the sign-in rules directly on SettingsService and VersionService, with no server or
 * screens. For each test instance, the constructor points AppDataDirectory at a new temp folder
 * before building SettingsService, so settings written by one test never reach another. The tests
 * cover choosing an API version inside a min–max range, building a versioned base URL, and reading
 * the token expiry from the access token's exp claim.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Security.Claims;
using DalvaNex.Client.Enums;
using DalvaNex.Client.Models;
using DalvaNex.Client.Services;
using Xunit;

namespace DalvaNex.Client.Tests
{
    /// <summary>
    /// Rules that sign-in rests on: the API version ranges and the token lifetime.
    /// </summary>
    public class SignInRuleTests
    {
        private readonly SettingsService _settings;

        public SignInRuleTests()
        {
            Xamarin.Essentials.FileSystem.AppDataDirectory = Path.Combine(Path.GetTempPath(), "dnx-" + Guid.NewGuid().ToString("N"));
            _settings = new SettingsService();
        }

        [Fact]
        public void VersionCheckFindsTheRangeOrSaysWhichSideItMissed()
        {
            var versions = new VersionService(_settings);
            _settings.ClientApiVersions = new List<int> { 3 };
            // The range is 2 to 4. A version of 3 lies inside it, 1 is below, 5 is above, and an
            // empty list gives NoVersions.
            Assert.Equal(VersionCheckResultType.VersionAvailable, versions.IsVersionAvailable(ApiType.Client, 2, 4));
            _settings.ClientApiVersions = new List<int> { 1 };
            Assert.Equal(VersionCheckResultType.VersionLessThanMinimum, versions.IsVersionAvailable(ApiType.Client, 2, 4));
            _settings.ClientApiVersions = new List<int> { 5 };
            Assert.Equal(VersionCheckResultType.VersionGreaterThanMaximum, versions.IsVersionAvailable(ApiType.Client, 2, 4));
            _settings.ClientApiVersions = new List<int>();
            Assert.Equal(VersionCheckResultType.NoVersions, versions.IsVersionAvailable(ApiType.Client, 2, 4));
        }

        [Fact]
        public void BaseUrlTakesTheHighestVersionInRange()
        {
            var versions = new VersionService(_settings);
            _settings.AuthApiVersions = new List<int> { 1, 3, 5 };
            // From 1, 3 and 5, only 3 lies in the range 2 to 4, so v1 in the URL becomes v3.
            // Content has no versions set here, so the /v1 segment is removed.
            Assert.Equal("http://127.0.0.1:5000/api/v3", versions.VersionBaseUrl(ApiType.Auth, 2, 4, "http://127.0.0.1:5000/api/v1"));
            Assert.Equal("http://127.0.0.1:5000/api", versions.VersionBaseUrl(ApiType.Content, 2, 4, "http://127.0.0.1:5000/api/v1"));
        }

        [Fact]
        public void TokenExpiryComesFromTheExpClaim()
        {
            // The expiry is taken as whole Unix seconds first, because exp holds whole seconds, so
            // the value written into the token and the value compared are equal.
            var expires = DateTimeOffset.UtcNow.AddMinutes(30).ToUnixTimeSeconds();
            var token = new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(
                claims: new[] { new Claim("sub", "alex") }, expires: DateTimeOffset.FromUnixTimeSeconds(expires).UtcDateTime));
            _settings.LoginPayload = new LoginSuccess { AccessToken = token };
            Assert.Equal(expires, _settings.TokenExpirySeconds);
        }
    }
}
