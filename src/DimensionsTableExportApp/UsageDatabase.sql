-- The usage database of DTE: one row per export (Log.WriteUsageEventToDatabase).
CREATE TABLE IF NOT EXISTS usage_event (
    id           serial PRIMARY KEY,
    app_id       text NOT NULL,
    app_version  text NOT NULL,
    caused_abort boolean NOT NULL,
    user_name    text NOT NULL,
    machine_name text NOT NULL,
    event_time   timestamp NOT NULL,
    usage_data   text NOT NULL
);
