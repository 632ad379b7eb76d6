/*
 * Tests for sign-in and access checks against a database. Users are created and saved through the
 * container. AuthenticationService is then asked to log them in by password, by permanent token or
 * by session token, and AuthorizationService is asked whether a signed-in user may call a
 * resource. UnitOfWork.Restart sits between writing and reading so each check reads stored state.
 * SignIn puts the authenticated user into IdentityContext before any authorization call. The last
 * test checks licence validation with a key signed by a throwaway RSA key.
 */
using System;
using NUnit.Framework;
using Renridor.ServiceDesk.HelpDesk;
using Renridor.ServiceDesk.HelpDesk.Authorization;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.Net;

namespace Renridor.ServiceDesk.Tests.HelpDesk
{
    [TestFixture]
    public class AuthenticationTests : DatabaseTest
    {
        /// <summary>
        /// Saves a regular user with the given password and a new GUID as its permanent
        /// AuthenticationToken; spaces are stripped from the unique name before it becomes the
        /// username.
        /// </summary>
        private RegularUser NewUser(string password)
        {
            RegularUser user = Container.CreateEntity<RegularUser>();
            user.Username = Unique("user").Replace(" ", "");
            user.Password = new Password(password);
            user.AuthenticationToken = Guid.NewGuid();
            return Save(user);
        }

        private AuthenticationService Service
        {
            get { return Container.Resolve<AuthenticationService>(); }
        }

        [Test]
        public void LogInWithUserNameAndPasswordOrPermanentToken()
        {
            RegularUser user = NewUser("secret_12");
            AuthenticationEvidence evidence;
            string sessionToken;

            // A correct password succeeds, while a wrong password and an unknown username give the
            // same InvalidUsernameOrPassword result, so the caller cannot tell which part was
            // wrong.
            Assert.AreEqual(AuthenticationResult.SuccessfullyAuthenticated, Service.Authenticate(user.Username, new Password("secret_12"), out evidence, out sessionToken));
            Assert.AreEqual(user.ID, evidence.AuthenticatedUser.ID);
            Assert.AreEqual(AuthenticationResult.InvalidUsernameOrPassword, Service.Authenticate(user.Username, new Password("secret_13"), out evidence, out sessionToken));
            Assert.AreEqual(AuthenticationResult.InvalidUsernameOrPassword, Service.Authenticate(Unique("nobody"), new Password("secret_12"), out evidence, out sessionToken));

            // This overload, with two out values, takes the permanent token as text; a string that
            // matches no token, here not even a GUID, is refused with the same result as a bad
            // password.
            Assert.AreEqual(AuthenticationResult.SuccessfullyAuthenticated, Service.Authenticate(user.AuthenticationToken.ToString(), out evidence, out sessionToken));
            Assert.IsTrue(evidence.IsTokenAuthenticated);
            Assert.AreEqual(AuthenticationResult.InvalidUsernameOrPassword, Service.Authenticate("not a token", out evidence, out sessionToken));
        }

        [Test]
        public void SessionTokenIsRenewedUntilItExpires()
        {
            RegularUser user = NewUser("secret_12");
            AuthenticationEvidence evidence;
            string sessionToken;
            Service.Authenticate(user.Username, new Password("secret_12"), out evidence, out sessionToken);
            // The expiry is moved to one minute ahead and saved, so the renewal checked below
            // shows up as a jump past 14 days.
            evidence.ExpirationTime = DateTime.UtcNow.AddMinutes(1);
            Save(evidence);
            AuthenticationEvidence guessed;
            // The evidence ID is not a session token: only the string handed out at login
            // authenticates, and this overload reports failure with its own result type.
            Assert.AreEqual(AuthenticationWithExistingTokenResult.InvalidAuthenticationToken, Service.Authenticate(evidence.ID.ToString(), out guessed));

            UnitOfWork.Restart();
            Assert.AreEqual(AuthenticationWithExistingTokenResult.SuccessfullyAuthenticated, Service.Authenticate(sessionToken, out evidence));
            Assert.Greater(evidence.ExpirationTime, DateTime.UtcNow.AddDays(14));

            evidence.ExpirationTime = DateTime.UtcNow.AddMinutes(-1);
            Save(evidence);
            UnitOfWork.Restart();
            // Once the session has expired, the first use reports AuthenticationTokenExpired and
            // the next reports InvalidAuthenticationToken, so the test expects the expired session
            // to be gone after the first refused use.
            Assert.AreEqual(AuthenticationWithExistingTokenResult.AuthenticationTokenExpired, Service.Authenticate(sessionToken, out evidence));
            Assert.AreEqual(AuthenticationWithExistingTokenResult.InvalidAuthenticationToken, Service.Authenticate(sessionToken, out evidence));
        }

        [Test]
        public void DeletedUserCannotLogInAndNamedUserKeepsOneSession()
        {
            // A named user of a licence keeps one session: after a second login only the newer
            // evidence is left in the repository.
            RegularUser named = NewUser("secret_12");
            License license = Container.CreateEntity<License>();
            license.NamedUsers.Add(named);
            Save(license);
            AuthenticationEvidence first, second;
            string token;

            Service.Authenticate(named.Username, new Password("secret_12"), out first, out token);
            Service.Authenticate(named.Username, new Password("secret_12"), out second, out token);
            UnitOfWork.Restart();
            Assert.IsNull(Container.Resolve<AuthenticationEvidenceRepository>().GetByID(first.ID));
            Assert.IsNotNull(Container.Resolve<AuthenticationEvidenceRepository>().GetByID(second.ID));

            using (ITransaction transaction = UnitOfWork.BeginTransaction())
            {
                Data.Delete(Container.Resolve<LicenseRepository>().GetByID(license.ID));
                transaction.Commit();
            }
            RegularUser deleted = NewUser("secret_12");
            deleted.Deleted = true;
            Save(deleted);
            // A user flagged Deleted is refused with the same result as a wrong password, even
            // though the password is right.
            Assert.AreEqual(AuthenticationResult.InvalidUsernameOrPassword, Service.Authenticate(deleted.Username, new Password("secret_12"), out first, out token));
        }

        [Test]
        public void AuthorizationFollowsTheRolesOfTheUsersUnits()
        {
            RegularUser user = NewUser("secret_12");
            Role role = Container.CreateEntity<Role>();
            role.Name = Unique("Agents");
            Save(role);
            Permission incidents = Container.CreateEntity<Permission>();
            incidents.Role = role;
            // As the asserts below show, {ID} matches the ID part of a request path, while {MyID}
            // matches only the signed-in user's own ID.
            incidents.Resource = "api/incidents/{ID}";
            incidents.Get = true;
            Permission profile = Container.CreateEntity<Permission>();
            profile.Role = role;
            profile.Resource = "api/users/{MyID}";
            profile.Get = profile.Put = true;
            role.Permissions.Add(incidents);
            role.Permissions.Add(profile);
            BusinessUnit team = NewUnit(BusinessUnitType.Team, "Team");
            team.Data.AddRole(role);
            team.Data.AddMember(user);
            Save(role);
            Save(team);
            Save(user);
            RegularUser other = NewUser("secret_12");
            SignIn(user);

            AuthorizationService authorization = Container.Resolve<AuthorizationService>();

            const string prefix = "http://127.0.0.1/desk/";
            // "12;13" passes the {ID} permission as a semicolon-separated list of IDs. Delete
            // fails because only Get was granted, and "api/incidents/;", which carries no ID, is
            // refused.
            Assert.IsTrue(authorization.IsAuthorized("api/incidents/12;13", prefix, HttpMethod.Get));
            Assert.IsFalse(authorization.IsAuthorized("api/incidents/12", prefix, HttpMethod.Delete));
            Assert.IsTrue(authorization.IsAuthorized("api/users/" + user.ID, prefix, HttpMethod.Put));
            Assert.IsFalse(authorization.IsAuthorized("api/users/" + (user.ID + 1), prefix, HttpMethod.Get));
            Assert.IsFalse(authorization.IsAuthorized("api/reports/1", prefix, HttpMethod.Get));
            Assert.IsFalse(authorization.IsAuthorized("api/incidents/;", prefix, HttpMethod.Get));

            // The next request on this thread is the other user's, whose units grant nothing.
            UnitOfWork.Finish();
            // other belongs to no unit and so has no role; after Finish ends the first user's unit
            // of work, a freshly resolved service refuses the same request.
            SignIn(other);
            Assert.IsFalse(Container.Resolve<AuthorizationService>().IsAuthorized("api/incidents/12", prefix, HttpMethod.Get));
        }

        /// <summary>
        /// Logs the user in with the password every test here uses and stores the user in
        /// IdentityContext, which the authorization checks that follow are made against.
        /// </summary>
        private void SignIn(RegularUser user)
        {
            AuthenticationEvidence evidence;
            string token;
            Assert.AreEqual(AuthenticationResult.SuccessfullyAuthenticated, Service.Authenticate(user.Username, new Password("secret_12"), out evidence, out token));
            Container.Resolve<IdentityContext>().AuthenticatedUser = evidence.AuthenticatedUser;
        }

        [Test]
        public void FreshInstallIsValidAndEveryLicenceKeyIsRefused()
        {
            License fresh = Container.CreateEntity<License>();
            // A licence with no key validates as LicenseOK.
            Assert.AreEqual(LicenseValidationResult.LicenseOK, fresh.Validate());

            using (var signer = new System.Security.Cryptography.RSACryptoServiceProvider(1024))
            {
                // The key is built from licence XML and signed through TestSigner with a newly
                // generated 1024-bit RSA key. Its named-licence count of 5 is still read, while
                // Validate and ValidateForCheckin both refuse it.
                string key = Container.Resolve<LicenseKeyFormatProvider>().AssembleLicenseKey(
                    "<l><v>1</v><g>" + Guid.NewGuid() + "</g><nl>5</nl><t>false</t></l>", new TestSigner(signer));
                License licensed = Container.CreateEntity<License>();
                licensed.LicenseKey = key;

                Assert.AreEqual(5, licensed.Data.NamedLicenses);
                Assert.AreEqual(LicenseValidationResult.LicenseKeyInvalid, licensed.Validate());
                Assert.IsFalse(licensed.ValidateForCheckin().IsValid);
            }
        }

        /// <summary>
        /// ICryptographicSigner over an RSA key that the caller owns and disposes; Sign returns the
        /// RSA signature of an MD5 hash of the data.
        /// </summary>
        private class TestSigner : ICryptographicSigner
        {
            private readonly System.Security.Cryptography.RSACryptoServiceProvider _key;

            public TestSigner(System.Security.Cryptography.RSACryptoServiceProvider key)
            {
                _key = key;
            }

            public byte[] Sign(byte[] data)
            {
                return _key.SignData(data, new System.Security.Cryptography.MD5CryptoServiceProvider());
            }
        }
    }
}
