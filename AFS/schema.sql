-- AFS database schema (PostgreSQL): the tables the site and the synchronization service read.
CREATE TABLE IF NOT EXISTS setting (
  id integer PRIMARY KEY,
  value text
);
-- 2217: high availability on ("1"); 2219: its period in minutes; 300: the default AFS url.
CREATE TABLE IF NOT EXISTS afs_high_availability (
  id serial PRIMARY KEY,
  ip text,
  port text,
  url text,
  is_primary integer NOT NULL DEFAULT 0,
  priority integer NOT NULL DEFAULT 1
);
CREATE TABLE IF NOT EXISTS afs_queued_file (
  id serial PRIMARY KEY,
  source_server_id integer NOT NULL,
  target_server_id integer NOT NULL,
  notification_message text NOT NULL,
  registration_date timestamp NOT NULL DEFAULT now(),
  processed boolean NOT NULL DEFAULT false
);
CREATE TABLE IF NOT EXISTS afs_file (
  id serial PRIMARY KEY,
  guid text NOT NULL UNIQUE,
  name text NOT NULL,
  full_path integer NOT NULL DEFAULT 0,
  views integer,
  item_id integer NOT NULL,
  item_type integer NOT NULL
);
CREATE TABLE IF NOT EXISTS project (
  id integer PRIMARY KEY,
  email_is_private boolean NOT NULL DEFAULT false
);
CREATE TABLE IF NOT EXISTS afs_token (
  token text PRIMARY KEY,
  expiration timestamp NOT NULL
);
