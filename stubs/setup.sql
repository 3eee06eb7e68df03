-- PostgreSQL side of the SQL Server stand-in: the login role, database zenlania (so that ZENLANIA.dbo.X
-- resolves), schema dbo as the search path and a datetime domain, so that the pages' T-SQL runs unchanged.
SELECT 'CREATE ROLE zalsatro LOGIN PASSWORD ''zalsatro''' WHERE NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'zalsatro')\gexec
SELECT 'CREATE DATABASE zenlania OWNER zalsatro' WHERE NOT EXISTS (SELECT FROM pg_database WHERE datname = 'zenlania')\gexec
\c zenlania
SET client_min_messages = warning;
CREATE SCHEMA IF NOT EXISTS dbo AUTHORIZATION zalsatro;
DO $$ BEGIN CREATE DOMAIN dbo.datetime AS timestamp; EXCEPTION WHEN duplicate_object THEN NULL; END $$;
ALTER DATABASE zenlania SET search_path = dbo;
